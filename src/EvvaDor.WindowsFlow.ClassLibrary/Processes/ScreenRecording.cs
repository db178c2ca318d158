using System.Diagnostics;

namespace EvvaDor.WindowsFlow.ClassLibrary.Processes;

/// <summary>
///     Helpers for the screen recording the Agent captures around a task. Recording files are named
///     after the processId the portal asks for ("Robot_{processId}.avi"), and the recorder splits
///     them into segments (e.g. "Robot_{processId}_part2.avi"), so upload, cleanup and the portal
///     all need the same "find the segments of this processId" logic.
/// </summary>
public static class ScreenRecording
{
    /// <summary>
    ///     Written by the screen recorder while a recording is in progress; holds the PID of the
    ///     recorder process. Used to stop exactly that process - never a generic process that the
    ///     running task itself may be.
    /// </summary>
    public const string PidFileName = "screen-recorder.pid";

    /// <summary>Created by the Agent to ask the recorder to stop.</summary>
    public const string StopFileName = "screen-recorder.stop";

    /// <summary>
    /// Written by the recorder once it has closed its files; the Agent waits for it after stopping.
    /// </summary>
    public const string DoneFileName = "screen-recorder.done";

    /// <summary>
    /// Created by the Agent to request a recording. The recorder runs on an interactive desktop and
    /// polls for this file; the ROBOT now runs on its own production desktop and cannot capture it.
    /// </summary>
    public const string StartFileName = "screen-recorder.start";

    /// <summary>Diagnostics written by that recorder; also uploaded with the run's log files.</summary>
    public const string LogFileName = "EvvaDor_ScreenRecorderLog.txt";

    public static string PidFile(string robotPath)
    {
        return Path.Combine(robotPath, PidFileName);
    }

    public static string StopFile(string robotPath)
    {
        return Path.Combine(robotPath, StopFileName);
    }

    public static string DoneFile(string robotPath)
    {
        return Path.Combine(robotPath, DoneFileName);
    }

    public static string LogFile(string robotPath)
    {
        return Path.Combine(robotPath, LogFileName);
    }

    public static string StartFile(string robotPath)
    {
        return Path.Combine(robotPath, StartFileName);
    }
    /// <summary>
    /// Asks the recorder to start for this run. The recorder lives on an interactive desktop and the
    /// robot now runs on its own production desktop, so the Agent can no longer launch it directly.
    /// </summary>
    public static string Start(string robotPath)
    {
        // A write failure is returned as text instead of thrown, so a recording problem never
        // fails the run.
        try
        {
            File.WriteAllText(StartFile(robotPath), DateTimeOffset.Now.ToString("O"));
            return "recording requested";
        }
        catch (Exception ex)
        {
            return "could not request the recording: " + ex.Message;
        }
    }

    /// <summary>
    ///     Name of a recording part; the first part doubles as the historic single-file name:
    ///     "Robot_{processId}.avi", "Robot_{processId}_part2.avi", ...
    /// </summary>
    public static string SegmentFile(string robotPath, string processId, int segment)
    {
        // Segments 0 and 1 both map to the base name. Example: processId "42", segment 3 gives
        // "Robot_42_part3.avi".
        return Path.Combine(robotPath,
            segment <= 1 ? $"Robot_{processId}.avi" : $"Robot_{processId}_part{segment}.avi");
    }

    /// <summary>
    ///     All existing video parts for a process, in order. Empty when the recording never produced
    ///     a file (recorder not running, silently failed to start, or the run finished first).
    /// </summary>
    public static IReadOnlyList<string> VideoFiles(string robotPath, string processId)
    {
        var files = new List<string>();
        // Stops at the first missing segment, so parts after a gap are not returned.
        for (var segment = 1; File.Exists(SegmentFile(robotPath, processId, segment)); segment++)
            files.Add(SegmentFile(robotPath, processId, segment));
        return files;
    }

    /// <summary>
    ///     Asks the recorder for this robot to stop and waits for it, so its .avi file gets flushed to
    ///     disk before the file is opened for upload (and before it is deleted during cleanup). A
    ///     recorder that does not stop in time is killed.
    /// </summary>
    public static string Stop(string robotPath)
    {
        try
        {
            var stopFile = StopFile(robotPath);
            // The stop request is written first so a recorder found below, or one about to exit,
            // sees it.
            File.WriteAllText(stopFile, DateTimeOffset.Now.ToString("O"));
        }
        catch (Exception ex)
        {
            return "could not request the recorder to stop: " + ex.Message;
        }

        var recorder = FindRecorder(robotPath);
        if (recorder == null)
        {
            WaitForRecorderDone(robotPath);
            // No PID file means the recorder never started for this folder.
            if (!File.Exists(PidFile(robotPath)))
                return "recording was not started for this task";

            return "no running recorder found (it may have exited already - see EvvaDor_ScreenRecorderLog.txt)";
        }

        using (recorder)
        {
            // The int cast is fine here: 30 s is 30000 ms.
            if (recorder.WaitForExit((int)GracefulStopTimeout.TotalMilliseconds))
            {
                WaitForRecorderDone(robotPath);
                return $"recorder (PID {recorder.Id}) stopped and closed the file";
            }

            try
            {
                recorder.Kill();
                // Waits at most 5 s after Kill; the result is not checked, so the process may
                // still be exiting on return.
                recorder.WaitForExit(5000);
            }
            catch (Exception ex)
            {
                return $"recorder (PID {recorder.Id}) did not stop in {GracefulStopTimeout.TotalSeconds}s and could not be killed: {ex.Message}";
            }

            return
                $"recorder (PID {recorder.Id}) did not stop in {GracefulStopTimeout.TotalSeconds}s and was killed - the video may need repairing";
        }
    }
    /// <summary>
    /// Waits up to 10 seconds for the recorder to report that it is done; returns at once when no
    /// recording was started for this robot.
    /// </summary>
    static void WaitForRecorderDone(string robotPath)
    {
        if (!File.Exists(PidFile(robotPath)))
            return;
        // Polls every 250 ms for up to 10 s; returning without the done file is not reported to
        // the caller.
        var limit = DateTime.Now.AddSeconds(10);
        while (!File.Exists(DoneFile(robotPath)) && DateTime.Now < limit)
            Thread.Sleep(250);
    }


    /// <summary>
    ///     Generous on purpose: the recorder can spend a while finalising the .avi file once it
    ///     gets the stop signal.
    /// </summary>
    public static readonly TimeSpan GracefulStopTimeout = TimeSpan.FromSeconds(30);

    private static Process? FindRecorder(string robotPath)
    {
        try
        {
            var pidFile = PidFile(robotPath);
            if (!File.Exists(pidFile)) return null;
            // A stale PID can belong to an unrelated process reusing that number; only HasExited
            // is checked, not the process identity.
            if (!int.TryParse(File.ReadAllText(pidFile).Trim(), out var pid)) return null;

            var recorder = Process.GetProcessById(pid);
            // GetProcessById throws when no process has that PID; the catch turns this into null,
            // meaning no recorder running.
            return recorder.HasExited ? null : recorder;
        }
        catch
        {
            return null;
        }
    }
}
