/*
 * Receives task messages from the queue, decides whether each task may run on this machine, and
 * starts its robot inside an RDP session opened for a robot account. The path runs from
 * ProcessMessage, which blocks duplicate deliveries by ProcessId, to ProcessMessageCore. That
 * method deserializes the message, then checks the licence, the account assignment and validity,
 * any live or dead runner and free session capacity. It saves the task object, downloads the
 * sources and hands over to ProcessTask. ProcessTask starts wfreerdp, waits for the session, and
 * launches the user process runner in it. State is shared through static members (cached settings,
 * StatusPublisher, two in-memory dictionaries) and through files in each robot folder:
 * runner.lock, session.marker, accepted.marker, status_<id>.json and the queued copies in the temp
 * folder. These files carry state across service restarts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using EvvaDor.WindowsFlow.ClassLibrary.AMQ.Model;
using EvvaDor.WindowsFlow.ClassLibrary.Licensing;
using EvvaDor.WindowsFlow.ClassLibrary.MinIO;
using EvvaDor.WindowsFlow.ClassLibrary.Model;
using EvvaDor.WindowsFlow.ClassLibrary.Processes;
using EvvaDor.WindowsFlow.ClassLibrary.Processes.Model;
using EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ;
using EvvaDor.WindowsFlow.ClassLibrary.RobotAccounts;
using EvvaDor.WindowsFlow.ProcessExtensions;

namespace EvvaDor.WindowsFlow.ClassLibrary;

/// <summary>
/// Holds only static members, so every caller in the process shares the settings cache, the
/// publisher and the dictionaries of tasks in flight and stages already reported.
/// </summary>
public static class Utils
{
    /// <summary>
    /// Folder under DestinationFolder that keeps a copy of every accepted task. Combined with the
    /// prefix below, ProcessId "42" becomes taskObjects_temp\taskObject_42.json, and
    /// GetTempTaskObjects finds it with the pattern taskObject_*.json.
    /// </summary>
    public static string TaskObjectTempFolder { get; } = "taskObjects_temp";
    public static string TaskObjectTemplate { get; } = "taskObject_";

    /// <summary>
    /// Message identifiers of tasks this instance has started but not yet
    /// finished. RabbitMQ is allowed to deliver a message more than once
    /// ("redelivered"); without this guard every delivery would start a fresh
    /// RobotRunner for the same task and two robots would fight over the
    /// task object, the work queue and the RDS licence.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> _tasksBeingProcessed = new();

    #region Exit Windows Option [Win8, Win8.1, Win10]

    // Reference: https://msdn.microsoft.com/en-us/library/windows/desktop/aa376868(v=vs.85).aspx
    // See also http://www.pinvoke.net/default.aspx/user32.ExitWindowsEx

    [Flags]
    public enum ExitWindows : uint
    {
        //argument for ExitWindows
        LogOff = 0x00,
        ShutDown = 0x01,
        Reboot = 0x02,
        PowerOff = 0x08,
        RestartApps = 0x40,
        /// <summary>
        /// Flags combine by bitwise OR: LogoutUser passes LogOff (0) | Force (0x04), which is 0x04,
        /// so the log-off does not wait for applications to agree.
        /// </summary>
        Force = 0x04,
        ForceIfHung = 0x10
    }

    /// <summary>
    /// Reason codes for ExitWindowsEx; within this class only MajorOther (0) is ever passed.
    /// </summary>
    [Flags]
    private enum ShutdownReason : uint
    {
        MajorApplication = 0x00040000,
        MajorHardware = 0x00010000,
        MajorLegacyApi = 0x00070000,
        MajorOperatingSystem = 0x00020000,
        MajorOther = 0x00000000,
        MajorPower = 0x00060000,
        MajorSoftware = 0x00030000,
        MajorSystem = 0x00050000,

        MinorBlueScreen = 0x0000000F,
        MinorCordUnplugged = 0x0000000b,
        MinorDisk = 0x00000007,
        MinorEnvironment = 0x0000000c,
        MinorHardwareDriver = 0x0000000d,
        MinorHotfix = 0x00000011,
        MinorHung = 0x00000005,
        MinorInstallation = 0x00000002,
        MinorMaintenance = 0x00000001,
        MinorMMC = 0x00000019,
        MinorNetworkConnectivity = 0x00000014,
        MinorNetworkCard = 0x00000009,
        MinorOther = 0x00000000,
        MinorOtherDriver = 0x0000000e,
        MinorPowerSupply = 0x0000000a,
        MinorProcessor = 0x00000008,
        MinorReconfig = 0x00000004,
        MinorSecurity = 0x00000013,
        MinorSecurityFix = 0x00000012,
        MinorSecurityFixUninstall = 0x00000018,
        MinorServicePack = 0x00000010,
        MinorServicePackUninstall = 0x00000016,
        MinorTermSrv = 0x00000020,
        MinorUnstable = 0x00000006,
        MinorUpgrade = 0x00000003,
        MinorWMI = 0x00000015,

        FlagUserDefined = 0x40000000,
        FlagPlanned = 0x80000000
    }

    //Reference: https://msdn.microsoft.com/en-us/library/windows/desktop/aa376868(v=vs.85).aspx
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ExitWindowsEx(uint uFlags, uint dwReason);

    #endregion Exit Windows Option [Win8, Win8.1, Win10]

    /// <summary>
    /// Set from outside this class. Every report path checks it for null first, so while it is
    /// unset, tasks still run but the platform hears nothing.
    /// </summary>
    public static RabbitMQ.StatusPublisher StatusPublisher { get; set; }

    /// <summary>
    /// Task id and stage of every stage this instance already reported through
    /// <see cref="ReportStageOnce"/>.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> _reportedStages = new();

    /// <summary>
    /// Marker written once the platform has been told that this service accepted the task.
    /// </summary>
    public static string AcceptedMarkerPath(string robotPath)
        => Path.Combine(robotPath, "accepted.marker");

    /// <summary>
    /// Written by this service right after Process.Start() of wfreerdp.exe:
    /// line 0 is the wfreerdp.exe process id, line 1 is the start time.
    /// </summary>
    public static string SessionMarkerPath(string robotPath)
        => Path.Combine(robotPath, "session.marker");

    /// <summary>Host wfreerdp connects to: the configured one, or this machine when none is set.</summary>
    public static string RdpHost
    {
        get
        {
            // A blank or whitespace-only value counts as unset, so the RDP client connects to this
            // machine's own name.
            var configured = InstallationSettings.RdpHost;
            return string.IsNullOrWhiteSpace(configured) ? Environment.MachineName : configured;
        }
    }

    /// <summary>
    /// Builds the arguments with the real password; ProcessTask uses this overload to start
    /// wfreerdp and logs only the masked variant.
    /// </summary>
    public static string RDPArgumentsBuild(TaskObject taskObject)
        => RDPArgumentsBuild(taskObject, maskPassword: false);

    /// <summary>
    /// With maskPassword true, ResolvePassword is never called, so a log line cannot fail on
    /// password resolution. Example: host PC1, resolution 1920x1080, login robot1 gives /v:PC1
    /// /cert:ignore /h:1080 /w:1920 /u:"robot1" /p:"***" /log-level:debug. Height comes before
    /// width, and the login is decrypted on every call.
    /// </summary>
    public static string RDPArgumentsBuild(TaskObject taskObject, bool maskPassword)
    {
        var password = maskPassword
            ? "***"
            : RobotAccountPool.ResolvePassword(taskObject.Credentials.Rdp);
        return $"/v:{RdpHost}" +
               $" /cert:ignore" +
               $" /h:{taskObject.Credentials.Rdp.Resolution.Height}" +
               $" /w:{taskObject.Credentials.Rdp.Resolution.Width}" +
               $" /u:\"{CryptoUtils.Decypher(taskObject.Credentials.Rdp.Login)}\"" +
               $" /p:\"{password}\"" +
               $" /log-level:debug";
    }

    /// <summary>
    /// Enums are read by name through JsonStringEnumConverter. The JSON literal null yields null,
    /// and malformed text throws JsonException to the caller.
    /// </summary>
    public static T? ReadFromJson<T>(string json)
    {
        JsonSerializerOptions options = new JsonSerializerOptions
        {
            Converters = { new JsonStringEnumConverter() }
        };

        return JsonSerializer.Deserialize<T>(json, options);
    }

    /// <summary>
    /// Uses the same enum converter as ReadFromJson, so its output reads back through that method
    /// unchanged; indentation only affects layout.
    /// </summary>
    public static string SerializeToJson<T>(T objectToSerialize)
    {
        JsonSerializerOptions options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        return JsonSerializer.Serialize(objectToSerialize, options);
    }

    /// <summary>
    /// Creates the parent folder when needed. Any exception from serializing, creating the folder
    /// or writing is logged to the utils log and swallowed, so callers get no signal that the file
    /// was not written.
    /// </summary>
    public static void SaveToJson<T>(T objectToSave, string filePath)
    {
        JsonSerializerOptions options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        try
        {
            string jsonString = JsonSerializer.Serialize(objectToSave, options);
            var directoryPath = Path.GetDirectoryName(filePath);
            // Path.Exists is true for an existing file or directory; only when nothing exists at
            // that path is the folder created.
            if (!Path.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            File.WriteAllText(filePath, jsonString);
        }
        catch (Exception e)
        {
            LoggingUtils.Log(Path.Combine(AppContext.BaseDirectory, "EvvaDor_UtilsLog.txt"), e.Message, logLevel: LogLevel.Error);
        }
    }

    /// <summary>
    /// Unlike SaveToJson, read and parse errors propagate, so callers wrap it in their own try
    /// blocks.
    /// </summary>
    public static T? LoadFromJson<T>(string filePath)
    {
        string json = File.ReadAllText(filePath);
        return ReadFromJson<T>(json);
    }

    public static string ToolsPath { get; } = Path.Combine(AppContext.BaseDirectory, "Tools");

    /// <summary>
    /// Backing field for the lazily loaded settings; null means it will be read on next access.
    /// </summary>
    private static InstallationSettings _installationSettings;

    public static InstallationSettings InstallationSettings
    {
        get
        {
            // Loaded from Tools\Settings.json on first access and reused until
            // ReloadInstallationSettings clears it. If the file is missing or unreadable, the
            // exception reaches the caller and the next access tries again.
            _installationSettings ??= ReadFromJson<InstallationSettings>(File.ReadAllText(Path.Combine(ToolsPath, "Settings.json")));
            return _installationSettings;
        }
    }

    /// <summary>
    /// Drops the cached installation settings so the next access re-reads Tools\Settings.json.
    /// </summary>
    public static void ReloadInstallationSettings()
    {
        _installationSettings = null;
    }

    /// <summary>
    /// Enumerates sessions afresh on every call, which the RDP wait loop in ProcessTask relies on
    /// to see a session that has just appeared.
    /// </summary>
    public static bool IsUserActive(string userName)
        => WindowsSessions.IsUserActive(WindowsSessions.Enumerate(), userName);

    /// <summary>
    /// Logs off every session belonging to the robot account.
    /// </summary>
    /// <returns>The number of sessions that were logged off.</returns>
    public static int LogoffUserSessions(string userName, ILogger logger, string logPath)
    {
        // Counts only successful log-offs; a failed one is logged with its Win32 error and the
        // loop moves on to the next session.
        var logged = 0;
        foreach (var sessionId in WindowsSessions.SessionIdsOf(WindowsSessions.Enumerate(), userName))
        {
            if (WindowsSessions.Logoff(sessionId, out var error))
            {
                LoggingUtils.Log(logPath, $"Logged off session {sessionId} of '{userName}'.", logger, LogLevel.Warning);
                logged++;
            }
            else
            {
                LoggingUtils.Log(logPath, $"Could not log off session {sessionId} of '{userName}' (Win32 error {error}).", logger, LogLevel.Error);
            }
        }
        return logged;
    }

    public static bool LogoutUser()
    {
        // LogOff is 0, so Force (0x04) alone selects a forced log-off of the calling process's own
        // session.
        const ExitWindows LOGOFF = ExitWindows.LogOff | ExitWindows.Force;
        var logPath = Path.Combine(AppContext.BaseDirectory, "EvvaDor_UtilsLog.txt");

        // ExitWindowsEx only starts the log-off and returns at once; true means Windows accepted
        // the request, not that the session has closed.
        var result = ExitWindowsEx((uint)LOGOFF, (uint)ShutdownReason.MajorOther);

        if (result)
        {
            LoggingUtils.Log(logPath, "ExitWindowsEx(LOGOFF|FORCE) accepted - session is closing.");
        }
        else
        {
            // Must be read right after the call; SetLastError = true on the import is what makes
            // this value belong to ExitWindowsEx.
            var error = Marshal.GetLastWin32Error();
            LoggingUtils.Log(
                logPath,
                $"ExitWindowsEx(LOGOFF|FORCE) FAILED with Win32 error {error} - the session will stay open and keep holding an RDS licence.",
                logLevel: LogLevel.Error
            );
        }

        return result;
    }

    /// <summary>
    /// Takes one fresh snapshot of sessions; ProcessMessageCore does its own enumeration instead so
    /// that all its checks see the same snapshot.
    /// </summary>
    public static int CountActiveUsers()
        => WindowsSessions.CountActiveRobotRdpSessions(WindowsSessions.Enumerate());

    /// <summary>
    /// Only ArgumentException is caught, which GetProcessById throws for an unknown id. Other
    /// failures, such as being denied the kill, propagate to the caller. WaitForExit has no timeout
    /// here.
    /// </summary>
    public static void KillProcess(int processId)
    {
        try
        {
            var process = Process.GetProcessById(processId);

            // Kill the process
            process.Kill();

            // Wait for the process to exit
            process.WaitForExit();

            LoggingUtils.Log(Path.Combine(AppContext.BaseDirectory, "EvvaDor_UtilsLog.txt"), $"Process with ID {processId} has been terminated.");
        }
        catch (ArgumentException)
        {
            LoggingUtils.Log(Path.Combine(AppContext.BaseDirectory, "EvvaDor_UtilsLog.txt"), $"No process with ID {processId} is currently running.", logLevel: LogLevel.Error);
        }
    }

    /// <summary>
    /// Goes through PathInside, so a ProcessId such as "..\x" that would leave the temp folder
    /// throws InvalidOperationException instead of producing a path.
    /// </summary>
    public static string TempTaskObjectPath(string processId)
        => PathInside(Path.Combine(InstallationSettings.DestinationFolder, TaskObjectTempFolder), TaskObjectTemplate + processId + ".json");

    /// <summary>
    /// Combines <paramref name="baseFolder"/> with <paramref name="relativePath"/> and
    /// makes sure the result lies below <paramref name="baseFolder"/>.
    /// </summary>
    private static string PathInside(string baseFolder, string relativePath)
    {
        var path = Path.Combine(baseFolder, relativePath);
        // An empty base folder is resolved against the current directory, so the comparison always
        // works on absolute paths.
        var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
        // Example: base C:\D\taskObjects_temp and relative "..\other.json" give the full path
        // C:\D\other.json and the relative result "..\other.json", which the test below rejects.
        var relative = Path.GetRelativePath(fullBase, Path.GetFullPath(path));
        // "." means the input named the base folder itself (for example an empty relative path),
        // and a leading ".." means it climbs out. A rooted result is what GetRelativePath returns
        // when the two paths are on different drives.
        if (relative == "." || relative == ".."
            || relative.StartsWith(".." + Path.DirectorySeparatorChar)
            || relative.StartsWith(".." + Path.AltDirectorySeparatorChar)
            || Path.IsPathRooted(relative))
        {
            throw new InvalidOperationException($"'{relativePath}' does not lie inside {baseFolder}.");
        }
        return path;
    }

    /// <summary>
    /// Pending task object files in the temporary queue folder.
    /// </summary>
    public static string[] GetTempTaskObjects()
    {
        // The folder is only created by SaveTaskObject, so before the first accepted task the
        // folder may not exist.
        var directory = Path.Combine(InstallationSettings.DestinationFolder, TaskObjectTempFolder);

        // A missing folder yields an empty array rather than an exception.
        if (!Path.Exists(directory)) return new string[0];

        // Only the top level is searched, and only names with the queue prefix, so other files
        // placed in the folder are never picked up.
        return Directory.GetFiles(directory, $"{TaskObjectTemplate}*.json", SearchOption.TopDirectoryOnly);
    }

    /// <summary>
    /// Serializes with default options (no enum converter, no indentation) before handing over to
    /// the string overload, which does the dedup and all processing.
    /// </summary>
    public static async Task ProcessMessage(ILogger logger, object message)
    {
        string jsonMessage = JsonSerializer.Serialize(message);

        await ProcessMessage(logger, jsonMessage);
    }

    /// <summary>True when this instance is already executing the given task.</summary>
    public static bool IsBeingProcessed(string processId) => _tasksBeingProcessed.ContainsKey(processId);

    /// <summary>
    /// Frees the robot account's RDS licence once the robot has finished.
    /// </summary>
    /// <remarks>
    /// Kills the wfreerdp client and then logs off every session of the robot account,
    /// since a killed client alone leaves the session and its licence behind.
    /// </remarks>
    public static void ReleaseRdpSession(int rdpProcessId, string login, ILogger logger, string logPath)
    {
        // A non-positive id means no client was started, as in ProcessTask when RDP is disabled or
        // failed before launch; the log-off below still runs.
        if (rdpProcessId > 0)
        {
            try
            {
                using var process = Process.GetProcessById(rdpProcessId);
                // The name check keeps a recycled process id that now belongs to some other
                // program from being killed.
                if (!process.HasExited && process.ProcessName.Equals("wfreerdp", StringComparison.OrdinalIgnoreCase))
                {
                    process.Kill();
                    // Waits at most 10 seconds and continues either way, since the session log-off
                    // below is what frees the licence.
                    process.WaitForExit(10_000);
                    LoggingUtils.Log(logPath, $"Killed wfreerdp (PID {rdpProcessId}) of '{login}'.", logger, LogLevel.Warning);
                }
            }
            catch (ArgumentException)
            {
                // Already gone.
            }
            catch (Exception e)
            {
                LoggingUtils.Log(logPath, $"Could not kill wfreerdp (PID {rdpProcessId}): {e.Message}", logger, LogLevel.Warning);
            }
        }

        try
        {
            // Runs whether or not the kill succeeded; an exception here is logged and not
            // rethrown, so callers always reach their own clean-up steps.
            LogoffUserSessions(login, logger, logPath);
        }
        catch (Exception e)
        {
            LoggingUtils.Log(logPath, $"Could not log off the sessions of '{login}': {e.Message}", logger, LogLevel.Error);
        }
    }

    /// <summary>
    /// Returns 0 when the marker is missing, unreadable, empty or its first line is not a number.
    /// The start time on the second line is ignored.
    /// </summary>
    public static int ReadSessionMarker(string robotPath)
    {
        try
        {
            var path = SessionMarkerPath(robotPath);
            if (!File.Exists(path)) return 0;

            var lines = File.ReadAllLines(path);
            // Example: a file holding "5120" and a timestamp returns 5120; a file whose first line
            // is blank returns 0.
            return int.TryParse(lines.FirstOrDefault()?.Trim(), out var pid) ? pid : 0;
        }
        catch
        {
            return 0;
        }
    }

    public static async Task ProcessMessage(ILogger logger, string message)
    {
        // Read the ProcessId first so a second delivery of a task that is already
        // being executed is recognised; only a well-formed TaskObject carries one.
        string? processId = null;
        // A heartbeat, or text that does not parse as a TaskObject, leaves processId null; such
        // messages skip the duplicate guard and go straight to ProcessMessageCore, which handles
        // them.
        try { processId = message.Contains("Heartbeat") ? null : ReadFromJson<TaskObject>(message)?.ProcessId; }
        catch { }

        // TryAdd is atomic, so of two deliveries of id "42" arriving together exactly one
        // proceeds; the other is logged and dropped.
        if (!string.IsNullOrEmpty(processId) && !_tasksBeingProcessed.TryAdd(processId, true))
        {
            LoggingUtils.Log(
                Path.Combine(AppContext.BaseDirectory, "EvvaDor_UtilsLog.txt"),
                $"Task {processId} is already being processed by this service - skipping this attempt.",
                logger);
            return;
        }

        try
        {
            await ProcessMessageCore(logger, message);
        }
        finally
        {
            // The finally block frees the id even when ProcessMessageCore throws, so a later
            // delivery of the same task can be handled again. While a launched robot is still
            // running, runner.lock checked by IsTaskRunning keeps it from being restarted.
            if (!string.IsNullOrEmpty(processId))
            {
                _tasksBeingProcessed.TryRemove(processId, out _);
            }
        }
    }

    private static async Task ProcessMessageCore(ILogger logger, string message)
    {
        // The service-wide log; per-task details also go to the robot folder once it exists.
        string logPath = Path.Combine(AppContext.BaseDirectory, "EvvaDor_UtilsLog.txt");

        try
        {
            // Log the raw message
            LoggingUtils.Log(logPath, $"========== PROCESSING MESSAGE ==========", logger);
            LoggingUtils.Log(logPath, $"Message length: {message.Length} characters", logger);
            // Long messages are cut for the preview: a 350-character message logs its first 200
            // characters followed by "...".
            LoggingUtils.Log(logPath, $"Message preview: {(message.Length > 200 ? message.Substring(0, 200) + "..." : message)}", logger);

            // The same substring test as in ProcessMessage: any message whose text contains
            // "Heartbeat" anywhere is dropped before deserialization.
            if (message.Contains("Heartbeat"))
            {
                LoggingUtils.Log(logPath, "Message is Heartbeat - skipping", logger);
                return;
            }

            // Deserialize with detailed error logging
            LoggingUtils.Log(logPath, $"Attempting to deserialize message to TaskObject...", logger);

            TaskObject? taskObject;
            try
            {
                // Deserialized here with default options, separately from the ReadFromJson call
                // used for the duplicate guard. A parse error is logged with the full message and
                // the message is dropped without rethrowing.
                taskObject = JsonSerializer.Deserialize<TaskObject>(message);
            }
            catch (Exception deserEx)
            {
                LoggingUtils.Log(logPath, $"DESERIALIZATION FAILED: {deserEx.Message}", logger, LogLevel.Error);
                LoggingUtils.Log(logPath, $"Stack trace: {deserEx.StackTrace}", logger, LogLevel.Error);
                LoggingUtils.Log(logPath, $"Full message content: {message}", logger, LogLevel.Error);
                return;
            }

            // Reached when the message is the JSON literal null.
            if (taskObject == null)
            {
                LoggingUtils.Log(logPath, $"ERROR: taskObject is NULL after deserialization", logger, LogLevel.Error);
                LoggingUtils.Log(logPath, $"Original message: {message}", logger, LogLevel.Error);
                return;
            }

            LoggingUtils.Log(logPath, $"Deserialization successful", logger);
            LoggingUtils.Log(logPath, $"TaskObject.ProcessId: {taskObject.ProcessId}", logger);

            // --- Licence gate ---------------------------------------------------------
            // Without a valid licence no work starts and the platform is told why.
            var licenseBlock = string.IsNullOrEmpty(taskObject.ProcessId)
                ? null
                : LicenseGuard.ReasonNotToRun(DateTimeOffset.UtcNow);
            if (licenseBlock != null)
            {
                // RefuseUnlicensedTask reports the reason and removes any queued copy, so the
                // refused task is not picked up again.
                await RefuseUnlicensedTask(taskObject, licenseBlock, logPath);
                return;
            }

            // --- Robot account assignment --------------------------------------------
            if (!string.IsNullOrEmpty(taskObject.ProcessId))
            {
                // When TryAssign returns false the message is dropped here without further logging
                // in this method.
                if (!RobotAccountPool.TryAssign(taskObject, logger, logPath))
                {
                    // No robot account could be assigned to the task.
                    return;
                }
            }

            // Validate the TaskObject before processing
            LoggingUtils.Log(logPath, $"Validating TaskObject...", logger);

            // The decision comes from IsValid alone; the checks inside only log which fields look
            // missing, to help whoever sends the message.
            if (!taskObject.IsValid)
            {
                LoggingUtils.Log(logPath, $"ERROR: TaskObject validation FAILED", logger, LogLevel.Error);
                LoggingUtils.Log(logPath, $"Validation details:", logger, LogLevel.Error);

                if (string.IsNullOrEmpty(taskObject.ProcessId))
                    LoggingUtils.Log(logPath, $"  - ProcessId is null or empty", logger, LogLevel.Error);

                if (taskObject.Credentials == null)
                    LoggingUtils.Log(logPath, $"  - Credentials is NULL", logger, LogLevel.Error);
                else
                {
                    if (taskObject.Credentials.Rdp == null)
                        LoggingUtils.Log(logPath, $"  - Credentials.Rdp is NULL", logger, LogLevel.Error);
                    else
                    {
                        if (string.IsNullOrEmpty(taskObject.Credentials.Rdp.Login))
                            LoggingUtils.Log(logPath, $"  - Credentials.Rdp.Login is null or empty", logger, LogLevel.Error);
                        // An empty password is only reported when the account was not assigned by
                        // this service, because RDPArgumentsBuild resolves the password through
                        // RobotAccountPool.ResolvePassword.
                        if (!taskObject.Credentials.Rdp.AssignedByWindowsFlow
                            && string.IsNullOrEmpty(taskObject.Credentials.Rdp.Password))
                            LoggingUtils.Log(logPath, $"  - Credentials.Rdp.Password is null or empty and no robot account password is stored in Windows Flow", logger, LogLevel.Error);

                        if (taskObject.Credentials.Rdp.Resolution == null)
                            LoggingUtils.Log(logPath, $"  - Credentials.Rdp.Resolution is NULL", logger, LogLevel.Error);
                        else
                        {
                            if (taskObject.Credentials.Rdp.Resolution.Width <= 0)
                                LoggingUtils.Log(logPath, $"  - Credentials.Rdp.Resolution.Width is invalid: {taskObject.Credentials.Rdp.Resolution.Width}", logger, LogLevel.Error);
                            if (taskObject.Credentials.Rdp.Resolution.Height <= 0)
                                LoggingUtils.Log(logPath, $"  - Credentials.Rdp.Resolution.Height is invalid: {taskObject.Credentials.Rdp.Resolution.Height}", logger, LogLevel.Error);
                        }
                    }

                    if (taskObject.Credentials.ObjectStorage == null)
                        LoggingUtils.Log(logPath, $"  - Credentials.ObjectStorage is NULL", logger, LogLevel.Error);
                    else
                    {
                        if (string.IsNullOrEmpty(taskObject.Credentials.ObjectStorage.BaseUrl))
                            LoggingUtils.Log(logPath, $"  - Credentials.ObjectStorage.BaseUrl is null or empty", logger, LogLevel.Error);
                        if (string.IsNullOrEmpty(taskObject.Credentials.ObjectStorage.Login))
                            LoggingUtils.Log(logPath, $"  - Credentials.ObjectStorage.Login is null or empty", logger, LogLevel.Error);
                        if (string.IsNullOrEmpty(taskObject.Credentials.ObjectStorage.Password))
                            LoggingUtils.Log(logPath, $"  - Credentials.ObjectStorage.Password is null or empty", logger, LogLevel.Error);
                    }
                }

                if (taskObject.Robot == null)
                    LoggingUtils.Log(logPath, $"  - Robot is NULL", logger, LogLevel.Error);
                else
                {
                    if (string.IsNullOrEmpty(taskObject.Robot.SourceCodeBucket))
                        LoggingUtils.Log(logPath, $"  - Robot.SourceCodeBucket is null or empty", logger, LogLevel.Error);
                    if (string.IsNullOrEmpty(taskObject.Robot.ArtifactsBucket))
                        LoggingUtils.Log(logPath, $"  - Robot.ArtifactsBucket is null or empty", logger, LogLevel.Error);
                }

                LoggingUtils.Log(logPath, $"Expected message format example:", logger, LogLevel.Error);
                // Printed as a guide to the expected message layout; key spellings are shown as
                // they stand.
                LoggingUtils.Log(logPath, @"{
  ""process_id"": ""test-001"",
  ""cretentials"": {
    ""rdp"": {
      ""login"": ""encrypted_login"",
      ""password"": ""encrypted_password"",
      ""resolution"": {
        ""width"": 1920,
        ""height"": 1080
      }
    },
    ""objectstorage"": {
      ""base_url"": ""https://s3.example.com"",
      ""login"": ""encrypted_login"",
      ""password"": ""encrypted_password""
    }
  },
  ""robot"": {
    ""source_code_bucket"": ""tasks/robot.zip"",
    ""artifacts_bucket"": ""artifacts/test-001""
  },
  ""requested_data"": []
}", logger, LogLevel.Error);
                // Removes the queued copy so the rejected task is not read again from the temp
                // folder. An id that escapes the folder throws from TempTaskObjectPath, and the
                // outer catch logs it.
                if (!string.IsNullOrEmpty(taskObject.ProcessId)
                    && File.Exists(TempTaskObjectPath(taskObject.ProcessId)))
                {
                    File.Delete(TempTaskObjectPath(taskObject.ProcessId));
                }

                // Report the rejected task to the platform right away.
                if (StatusPublisher != null
                    && !string.IsNullOrEmpty(taskObject.ProcessId)
                    && (!string.IsNullOrEmpty(taskObject.ExecutionId)
                        || Guid.TryParse(taskObject.ProcessId, out _)))
                {
                    await StatusPublisher.SystemError(
                        taskObject,
                        "Windows Flow rejected the task: " + taskObject.ValidationError);
                }

                return;
            }

            LoggingUtils.Log(logPath, $"TaskObject validation PASSED", logger);

            // Checked before anything is written to disk, so a redelivery while a RobotRunner
            // still holds runner.lock changes nothing. A stale lock is deleted inside
            // IsTaskRunning.
            if (IsTaskRunning(RobotPath(taskObject), logger))
            {
                LoggingUtils.Log(logPath, $"Task {taskObject.ProcessId} is already being executed by a running RobotRunner - skipping this attempt.", logger, LogLevel.Warning);
                return;
            }

            // A task whose status file says Started but whose runner is gone is finished as failed
            // instead of being run a second time.
            var deadRunnerReason = DeadRunnerReason(RobotPath(taskObject), taskObject.ProcessId);
            if (deadRunnerReason != null)
            {
                await FinishAfterDeadRunner(taskObject, deadRunnerReason, logger, logPath);
                return;
            }

            LoggingUtils.Log(logPath, $"Saving TaskObject...", logger);
            try
            {
                // Unlike the other steps, a failure here is rethrown to the outer catch, which
                // logs it and skips everything below.
                SaveTaskObject(taskObject);
                LoggingUtils.Log(logPath, $"TaskObject saved successfully", logger);
                LoggingUtils.Log(logPath, $"Robot folder created at: {RobotPath(taskObject)}", logger);
            }
            catch (Exception saveEx)
            {
                LoggingUtils.Log(logPath, $"ERROR saving TaskObject: {saveEx.Message}", logger, LogLevel.Error);
                LoggingUtils.Log(logPath, $"Stack trace: {saveEx.StackTrace}", logger, LogLevel.Error);
                throw;
            }

            // The using declaration keeps the per-task log scope open until ProcessMessageCore
            // returns on any path, including the early returns below.
            using var taskScope = ExecutionLog.BeginTask(RobotPath(taskObject));

            LoggingUtils.Log(logPath, $"Task {taskObject.ProcessId} (execution {taskObject.ExecutionId}) on robot account '{CryptoUtils.Decypher(taskObject.Credentials.Rdp.Login)}'", logger);

            // Reported before the capacity check, so a task that has to wait for a slot is still
            // acknowledged, and only once thanks to the accepted marker.
            await ReportTaskAccepted(taskObject, logger, logPath);

            LoggingUtils.Log(logPath, "Checking active users and licenses...", logger);

            // Enumerate sessions once so all checks below see the same snapshot.
            var sessions = WindowsSessions.Enumerate();

            LoggingUtils.Log(logPath, $"========== WINDOWS SESSIONS ==========", logger);
            LoggingUtils.Log(logPath, WindowsSessions.Describe(sessions), logger);
            LoggingUtils.Log(logPath, $"======================================", logger);

            var activeUsers = WindowsSessions.CountActiveRobotRdpSessions(sessions);
            var decryptedLogin = CryptoUtils.Decypher(taskObject.Credentials.Rdp.Login);
            var userAlreadyActive = WindowsSessions.IsUserActive(sessions, decryptedLogin);

            LoggingUtils.Log(logPath, $"Active RDP robot sessions: {activeUsers}, Max allowed: {InstallationSettings.NumberOfLicensesRDS}", logger);
            LoggingUtils.Log(logPath, $"User '{decryptedLogin}' already active: {userAlreadyActive}", logger);

            // Example: with NumberOfLicensesRDS = 2 and two active robot sessions, 2 >= 2 makes
            // the task wait. The queued copy written by SaveTaskObject stays in the temp folder,
            // so the task can be picked up again later.
            if (activeUsers >= InstallationSettings.NumberOfLicensesRDS || userAlreadyActive)
            {
                if (activeUsers >= InstallationSettings.NumberOfLicensesRDS)
                {
                    LoggingUtils.Log(logPath, $"CANNOT PROCESS: Active RDP robot sessions ({activeUsers}) >= limit ({InstallationSettings.NumberOfLicensesRDS})", logger, LogLevel.Warning);
                    LoggingUtils.Log(logPath, $"Task will be requeued for later processing", logger, LogLevel.Warning);
                }

                if (userAlreadyActive)
                {
                    LoggingUtils.Log(logPath, $"CANNOT PROCESS: User '{decryptedLogin}' is already active", logger, LogLevel.Warning);
                    LoggingUtils.Log(logPath, $"Task will be requeued for later processing", logger, LogLevel.Warning);
                }

                // When both conditions hold, the licence message is the one reported. Only the
                // first wait of a task is published, because ReportStageOnce remembers the stage.
                await ReportStageOnce(taskObject, ProcessStage.WaitingForSlot,
                    activeUsers >= InstallationSettings.NumberOfLicensesRDS
                        ? $"waiting for a free RDS licence ({activeUsers}/{InstallationSettings.NumberOfLicensesRDS} in use)"
                        : $"user '{decryptedLogin}' is busy with another session");

                return;
            }

            LoggingUtils.Log(logPath, $"Downloading files from ObjectStorage...", logger);

            await ReportStage(taskObject, ProcessStage.FetchingSources, "downloading robot code and input files");
            // Download failures propagate to the outer catch; the queued copy stays in place, so
            // the task can be tried again.
            await SaveFiles(taskObject, logger);

            // Without evvador.yaml or conda.yaml in the working directory the robot cannot
            // run; stop here with a message naming the likely cause.
            var robotSourcesProblem = MissingRobotSourcesReason(RobotPath(taskObject), taskObject.Robot.SourceCodeBucket);
            if (robotSourcesProblem != null)
            {
                await AbandonTask(taskObject, robotSourcesProblem, logPath, Path.Combine(RobotPath(taskObject), "EvvaDor_ProcessTaskLog.txt"));
                return;
            }

            LoggingUtils.Log(logPath, $"Files downloaded successfully", logger);
            LoggingUtils.Log(logPath, $"Starting task processing (RDP session + robot execution)...", logger);

            // Returns once the runner has been started or the task abandoned; it does not wait for
            // the robot to finish.
            await ProcessTask(taskObject);

            LoggingUtils.Log(logPath, $"Task processing completed for ProcessId: {taskObject.ProcessId}", logger);
            LoggingUtils.Log(logPath, $"========== MESSAGE PROCESSING FINISHED ==========", logger);
        }
        catch (Exception ex)
        {
            LoggingUtils.Log(logPath, $"========== EXCEPTION IN MESSAGE PROCESSING ==========", logger, LogLevel.Error);
            LoggingUtils.Log(logPath, $"Exception type: {ex.GetType().Name}", logger, LogLevel.Error);
            LoggingUtils.Log(logPath, $"Exception message: {ex.Message}", logger, LogLevel.Error);
            LoggingUtils.Log(logPath, $"Stack trace: {ex.StackTrace}", logger, LogLevel.Error);

            if (ex.InnerException != null)
            {
                LoggingUtils.Log(logPath, $"Inner exception: {ex.InnerException.Message}", logger, LogLevel.Error);
                LoggingUtils.Log(logPath, $"Inner stack trace: {ex.InnerException.StackTrace}", logger, LogLevel.Error);
            }

            LoggingUtils.Log(logPath, $"========== END EXCEPTION ==========", logger, LogLevel.Error);
        }
    }

    /// <summary>
    /// Adds an inherited Allow rule for the robot account to the folder, its subfolders and files,
    /// so processes started under that account can write there. A failure is only logged, and the
    /// task goes on.
    /// </summary>
    private static void GrantFullControl(string directoryPath, string userName)
    {
        try
        {
            var directoryInfo = new DirectoryInfo(directoryPath);
            var acl = directoryInfo.GetAccessControl();
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                userName,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow
            ));
            directoryInfo.SetAccessControl(acl);
        }
        catch (Exception e)
        {
            LoggingUtils.Log(Path.Combine(AppContext.BaseDirectory, "EvvaDor_UtilsLog.txt"),
                $"Warning: could not grant '{userName}' full control over {directoryPath}: {e.Message}",
                logLevel: LogLevel.Warning);
        }
    }

    /// <summary>
    /// Working folder of one task, inside the folder of its robot account.
    /// </summary>
    public static string RobotPath(TaskObject taskObject)
    {
        // Layout is DestinationFolder\roboty\<login>\robot_<ProcessId>; login robot1 and id 42
        // give ...\roboty\robot1\robot_42. Both parts pass through PathInside, so a login or id
        // containing ".." throws. The login is decrypted on each call.
        var accountFolder = PathInside(
            Path.Combine(InstallationSettings.DestinationFolder, "roboty"),
            CryptoUtils.Decypher(taskObject.Credentials.Rdp.Login));
        return PathInside(accountFolder, "robot_" + taskObject.ProcessId);
    }

    /// <summary>
    /// File holding the process id of the RobotRunner that owns a robot working directory.
    /// </summary>
    public static string RunnerLockPath(string robotPath)
        => Path.Combine(robotPath, "runner.lock");

    /// <summary>
    /// Reports whether a robot working directory is owned by a live RobotRunner process.
    /// </summary>
    public static bool IsRunnerAlive(string robotPath, out int pid)
    {
        // pid stays 0 when the lock is missing, and int.TryParse sets it to 0 when the content is
        // not a number; callers treat 0 as no known process.
        pid = 0;

        var lockPath = RunnerLockPath(robotPath);
        if (!File.Exists(lockPath)) return false;
        if (!int.TryParse(File.ReadAllText(lockPath).Trim(), out pid)) return false;

        try
        {
            // Only the existence of a process with that id is tested; its name is not compared.
            Process.GetProcessById(pid);
            return true;
        }
        catch (ArgumentException)
        {
            // No such process: the runner is gone. The file itself is an orphan.
            return false;
        }
    }

    /// <summary>True when the working directory owns a live lock and must be left alone.</summary>
    public static bool IsTaskRunning(string robotPath, ILogger logger)
    {
        // Errors while checking are logged and the task is treated as not running, so a broken
        // lock does not block the task for ever.
        var logFile = Path.Combine(AppContext.BaseDirectory, "EvvaDor_UtilsLog.txt");
        var lockPath = RunnerLockPath(robotPath);

        if (!File.Exists(lockPath)) return false;

        try
        {
            if (IsRunnerAlive(robotPath, out var pid)) return true;

            // A lock whose content was not a number (pid 0) is deleted as well, just without the
            // stale-lock log line.
            if (pid != 0)
            {
                LoggingUtils.Log(logFile, $"Stale runner lock: process {pid} no longer exists. Removing {lockPath}.", logger, LogLevel.Warning);
            }

            File.Delete(lockPath);
        }
        catch (Exception e)
        {
            LoggingUtils.Log(logFile, $"Could not evaluate runner lock {lockPath}: {e.Message}", logger, LogLevel.Warning);
        }

        return false;
    }

    /// <summary>
    /// True when a queued TaskObject file belongs to a task that already finished
    /// (Completed/Failed) - i.e. it is a copy left behind by RabbitMQ "redelivered"
    /// semantics. Lets the temp queue be cleaned before it is ever read.
    /// </summary>
    public static bool TryCleanupFinishedTask(string tempTaskObjectPath, ILogger logger)
    {
        // Returns true only when it deleted the queued copy; any other outcome, including any
        // exception, leaves the file in place and returns false.
        var logFile = Path.Combine(AppContext.BaseDirectory, "EvvaDor_UtilsLog.txt");

        try
        {
            var queued = ReadFromJson<TaskObject>(File.ReadAllText(tempTaskObjectPath));
            // RobotPath needs the login, so a queued copy without one cannot be located and is
            // kept.
            if (string.IsNullOrEmpty(queued.Credentials?.Rdp?.Login)) return false;

            // Example: ProcessId 42 for login robot1 looks for
            // ...\roboty\robot1\robot_42\status_42.json.
            var statusFile = Path.Combine(RobotPath(queued), "status_" + queued.ProcessId + ".json");

            if (!File.Exists(statusFile)) return false;

            var progress = LoadFromJson<ProcessProgress>(statusFile);
            var state = progress!.OverallStatus.State;
            // Started or any other state means the task may still be in flight, so the copy is
            // kept.
            if (state != EvvaDorTaskState.Completed && state != EvvaDorTaskState.Failed) return false;

            LoggingUtils.Log(logFile,
                $"Task {queued.ProcessId} already finished with state {state} - removing queued copy so it is not replayed.",
                logger);
            File.Delete(tempTaskObjectPath);
            return true;
        }
        catch (Exception e)
        {
            LoggingUtils.Log(logFile, $"Could not evaluate finished state of {Path.GetFileName(tempTaskObjectPath)}: {e.Message}", logger, LogLevel.Warning);
            return false;
        }
    }

    /// <summary>
    /// Writes two copies: taskObject.json in the robot folder and the queued copy in the temp
    /// folder. Folder creation errors propagate to the caller, while write errors are swallowed
    /// inside SaveToJson.
    /// </summary>
    private static void SaveTaskObject(TaskObject taskObject)
    {
        string directoryPath = RobotPath(taskObject);
        Directory.CreateDirectory(directoryPath);

        GrantFullControl(directoryPath, CryptoUtils.Decypher(taskObject.Credentials.Rdp.Login));

        // Save to robot folder
        SaveToJson(taskObject, Path.Combine(directoryPath, "taskObject.json"));

        // Save to temp folder
        string tempFolder = Path.Combine(
            InstallationSettings.DestinationFolder,
            TaskObjectTempFolder);
        Directory.CreateDirectory(tempFolder);
        // The robot account also receives full control over the shared temp folder, not only over
        // its own robot folder.
        GrantFullControl(tempFolder, CryptoUtils.Decypher(taskObject.Credentials.Rdp.Login));

        string tempFilePath = TempTaskObjectPath(taskObject.ProcessId);
        SaveToJson(taskObject, tempFilePath);
    }

    /// <summary>
    /// Downloads the robot sources first and the requested input data second, both through one
    /// MinioAPI bound to the task's robot folder and object storage credentials.
    /// </summary>
    private static async Task SaveFiles(TaskObject taskObject, ILogger logger)
    {
        string directoryPath = RobotPath(taskObject);

        MinioAPI minioAPI = new MinioAPI(directoryPath, logger, taskObject.Credentials.ObjectStorage);

        // Download the robot code from ObjectStorage
        await minioAPI.DownloadFiles(taskObject.ProcessId, taskObject.Robot.SourceCodeBucket, InstallationSettings.DestinationFolder, CryptoUtils.Decypher(taskObject.Credentials.Rdp.Login));

        // Download the requested data from ObjectStorage - to robot folder
        await minioAPI.DownloadRequestedData(taskObject.ProcessId, taskObject.RequestedData, InstallationSettings.DestinationFolder, CryptoUtils.Decypher(taskObject.Credentials.Rdp.Login));
    }

    /// <summary>Reports a stage only once per task, even when the queue replays it.</summary>
    public static async Task ReportStageOnce(TaskObject taskObject, ProcessStage stage, string? detail = null)
    {
        // Key example: ProcessId 42 and WaitingForSlot give "42:WaitingForSlot". Keys are never
        // removed in this class, so each stage is reported at most once per task for the life of
        // the process.
        if (StatusPublisher == null) return;

        var key = $"{taskObject.ProcessId}:{stage}";
        // Marked before publishing, so a task that keeps waiting for a slot reports it only once.
        if (!_reportedStages.TryAdd(key, true)) return;

        await StatusPublisher.Stage(taskObject, stage, detail);
    }

    /// <summary>
    /// Reports a stage every time it happens - progress percentages and outcomes
    /// repeat on purpose.
    /// </summary>
    public static async Task ReportStage(TaskObject taskObject, ProcessStage stage, string? detail = null)
    {
        // No dedup, unlike ReportStageOnce; only a missing publisher skips the report.
        if (StatusPublisher == null) return;
        await StatusPublisher.Stage(taskObject, stage, detail);
    }

    /// <summary>
    /// Tells the platform that this service accepted the task, once per task - a
    /// redelivered, requeued or retried message is not reported again. The marker
    /// lives in the robot folder, so it survives a service restart.
    /// </summary>
    private static async Task ReportTaskAccepted(TaskObject taskObject, ILogger logger, string logPath)
    {
        if (StatusPublisher == null)
        {
            LoggingUtils.Log(logPath, "No status publisher configured - skipping the 'task accepted' report.", logger, LogLevel.Warning);
            return;
        }

        var markerPath = AcceptedMarkerPath(RobotPath(taskObject));
        // Only the marker's existence counts; the timestamp written into it is for people reading
        // the folder.
        if (File.Exists(markerPath)) return;

        // The marker is written only after Accepted returns true, so a failed publish is tried
        // again on the next delivery.
        if (!await StatusPublisher.Accepted(taskObject)) return;

        try
        {
            File.WriteAllText(markerPath, DateTimeOffset.Now.ToString("o"));
        }
        catch (Exception e)
        {
            LoggingUtils.Log(logPath, $"Could not write accepted marker {markerPath}: {e.Message}", logger, LogLevel.Warning);
        }
    }

    // File names of the robot package definition in a robot working directory.
    private static readonly string[] RobotManifestFiles = { "evvador.yaml", "conda.yaml" };

    /// <summary>
    /// Explains why a robot working directory lacks its package definition, or
    /// <c>null</c> when evvador.yaml/conda.yaml is in place.
    /// </summary>
    public static string? MissingRobotSourcesReason(string robotPath, string? sourceCodeBucket)
    {
        // File.Exists follows the file system's case rules, so on Windows EVVADOR.YAML also
        // satisfies this check.
        if (RobotManifestFiles.Any(f => File.Exists(Path.Combine(robotPath, f)))) return null;

        // One level too deep: the first downloaded manifest lives in a subfolder
        // rather than in the robot directory itself.
        var nested = Directory.Exists(robotPath)
            ? Directory.EnumerateFiles(robotPath, "*.yaml", SearchOption.AllDirectories)
                .FirstOrDefault(f => RobotManifestFiles.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
            : null;

        if (nested != null)
        {
            // Example: a bucket holding the folder myrobot/ gives robot_42\myrobot\conda.yaml, and
            // the message shows "myrobot\conda.yaml".
            return $"robot sources from '{sourceCodeBucket}' are one level too deep: found " +
                   $"{Path.GetRelativePath(robotPath, nested)} instead of evvador.yaml or conda.yaml at the top. " +
                   "Upload the contents of the robot folder, not the folder itself.";
        }

        return $"no robot sources downloaded from '{sourceCodeBucket}': evvador.yaml or conda.yaml is missing. " +
               "Check the bucket and prefix in the object storage (see EvvaDor_MinioLog.txt in the robot folder).";
    }

    /// <summary>
    /// Explains why a robot marked as "Started" in its status file has no process
    /// behind it any more, or <c>null</c> when there is no such discrepancy.
    /// </summary>
    public static string? DeadRunnerReason(string robotPath, string? processId = null)
    {
        // Returns null when there is no status file, when the state is not Started, or on any
        // exception. It does not look at runner.lock; ProcessMessageCore only calls it after
        // IsTaskRunning returned false.
        try
        {
            // Without an explicit id, it is taken from the folder name: robot_42 gives 42.
            processId ??= Path.GetFileName(robotPath).Replace("robot_", "");
            var statusPath = Path.Combine(robotPath, "status_" + processId + ".json");
            if (!File.Exists(statusPath)) return null;

            var status = LoadFromJson<ProcessProgress>(statusPath);
            // A status file that parses to null also counts as not Started, so nothing is
            // reported.
            if (status?.OverallStatus?.State != EvvaDorTaskState.Started) return null;

            var runResult = RunResultFile.TryRead(robotPath);

            // The robot runner may have recorded why it stopped.
            if (runResult?.WrittenBy == "robot runner"
                && !string.IsNullOrEmpty(runResult.Description))
            {
                return runResult.Description;
            }

            // Uses the stage's wire name when known, otherwise "unknown".
            var stage = status.CurrentStage.HasValue
                ? ProcessStageConverter.ToWireName(status.CurrentStage.Value)
                : "unknown";

            return "the robot runner stopped unexpectedly during stage " + stage +
                   " (its window was closed, it crashed or the robot session was logged off); " +
                   "the task was not restarted because the robot may have already acted";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Handles a "Started" task whose runner process no longer exists: fails the task,
    /// uploads the artifacts it left behind and logs the robot session off.
    /// </summary>
    private static async Task FinishAfterDeadRunner(TaskObject taskObject, string reason, ILogger logger, string logPath)
    {
        // Order matters: the platform is told first and the queued copy removed, then the local
        // status is set to Failed, then artifacts are uploaded and the session is logged off. Each
        // later step has its own try block, so one failure does not stop the rest.
        var robotPath = RobotPath(taskObject);

        // The per-robot run log covers this cleanup too, not only the run itself.
        using var executionLogScope = ExecutionLog.BeginTask(robotPath);

        await AbandonTask(taskObject, reason, logPath, Path.Combine(robotPath, "EvvaDor_ProcessTaskLog.txt"));

        // Mirror the abandoned task in the local status file.
        try
        {
            var statusPath = Path.Combine(robotPath, "status_" + taskObject.ProcessId + ".json");
            var progress = LoadFromJson<ProcessProgress>(statusPath);
            // With the state Failed, TryCleanupFinishedTask treats any remaining queued copy as
            // finished, and DeadRunnerReason no longer returns a reason for this folder.
            progress!.OverallStatus.State = EvvaDorTaskState.Failed;
            SaveToJson(progress, statusPath);
        }
        catch (Exception e)
        {
            LoggingUtils.Log(logPath, $"Could not mark task {taskObject.ProcessId} as failed: {e.Message}", logger, LogLevel.Warning);
        }

        // Upload what the robot left behind.
        try
        {
            // Run files are deleted only when the upload reports success and
            // DeleteRunFilesAfterUpload is set, so a failed upload keeps the evidence in place.
            if (await RunArtifacts.UploadAsync(robotPath, taskObject.ProcessId, taskObject, null,
                    log: (message, level) => LoggingUtils.Log(logPath, message, logger, level),
                    executionLogFile: Path.Combine(robotPath, "logs.txt")))
            {
                if (InstallationSettings.DeleteRunFilesAfterUpload)
                {
                    RunArtifacts.DeleteUploadedRunFiles(robotPath,
                        log: (message, level) => LoggingUtils.Log(logPath, message, logger, level));
                }
            }
        }
        catch (Exception e)
        {
            LoggingUtils.Log(logPath, $"Could not upload artifacts of interrupted task {taskObject.ProcessId}: {e.Message}", logger, LogLevel.Error);
        }

        try
        {
            // Logging off frees the robot account's session and its RDS licence even though no
            // runner is left to do it.
            var login = CryptoUtils.Decypher(taskObject.Credentials.Rdp.Login);
            var loggedOff = LogoffUserSessions(login, logger, logPath);
            LoggingUtils.Log(logPath, $"Logged off {loggedOff} session(s) of '{login}' after the runner of task {taskObject.ProcessId} disappeared.", logger, LogLevel.Warning);
        }
        catch (Exception e)
        {
            LoggingUtils.Log(logPath, $"Could not log off the robot session: {e.Message}", logger, LogLevel.Error);
        }
    }

    /// <summary>
    /// Stops a task on the Windows Flow side without starting the robot because no
    /// valid licence is present.
    /// </summary>
    private static async Task RefuseUnlicensedTask(TaskObject taskObject, string reason, string logPath)
    {
        // Unlike AbandonTask it writes no run result and no robot log, since it is called before a
        // robot account is assigned and the robot folder is computed.
        LoggingUtils.Log(logPath, $"REFUSING TASK {taskObject.ProcessId}: {reason}", logLevel: LogLevel.Error);

        if (StatusPublisher != null)
        {
            await StatusPublisher.SystemError(taskObject, reason);
        }

        try
        {
            // TempTaskObjectPath can throw for an id outside the temp folder; that is caught and
            // logged like a failed delete.
            var queuedFile = TempTaskObjectPath(taskObject.ProcessId);
            if (File.Exists(queuedFile)) File.Delete(queuedFile);
        }
        catch (Exception e)
        {
            LoggingUtils.Log(logPath, $"Could not remove pending task file: {e.Message}", logLevel: LogLevel.Error);
        }
    }

    /// <summary>
    /// Stops a task on the Windows Flow side, tells the platform it has failed and
    /// takes the pending task file out of the retry loop.
    /// </summary>
    private static async Task AbandonTask(TaskObject taskObject, string reason, string logPath, string robotLogPath)
    {
        // Order: service log, robot log, run result file with SystemError written by "service",
        // platform report, then removal of the queued copy.
        LoggingUtils.Log(logPath, $"ABANDONING TASK {taskObject.ProcessId}: {reason}", logLevel: LogLevel.Error);
        LoggingUtils.Log(robotLogPath, $"[ABANDONED] {reason}", logLevel: LogLevel.Error);

        RunResultFile.TryWrite(RobotPath(taskObject), TaskObjectStatus.SystemError, null, reason, "service", null);

        if (StatusPublisher != null)
        {
            await StatusPublisher.SystemError(taskObject, reason);
        }
        else
        {
            LoggingUtils.Log(logPath, "No status publisher configured - the platform will NOT learn about this failure.", logLevel: LogLevel.Warning);
        }

        // Remove the pending task file so the task is not retried.
        try
        {
            var queuedFile = TempTaskObjectPath(taskObject.ProcessId);
            if (File.Exists(queuedFile))
            {
                File.Delete(queuedFile);
                LoggingUtils.Log(logPath, $"Removed pending task file: {queuedFile} (it will not be retried)", logLevel: LogLevel.Warning);
            }
        }
        catch (Exception e)
        {
            LoggingUtils.Log(logPath, $"Could not remove pending task file: {e.Message}. The task WILL be retried every minute.", logLevel: LogLevel.Error);
        }
    }

    /// <summary>
    /// All errors are ignored; used for the session marker, whose removal does not affect the
    /// task's outcome.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Opens the RDP session unless DebugDisableFreeRDP is set, waits for the robot account to
    /// become active and records the client in session.marker. It then pauses, starts
    /// UserProcessRunner in that session and returns without waiting for the robot. Every failure
    /// path releases what it opened and calls AbandonTask.
    /// </summary>
    private static async Task ProcessTask(TaskObject taskObject)
    {
        string logPath = Path.Combine(AppContext.BaseDirectory, "EvvaDor_UtilsLog.txt");
        string robotPath = RobotPath(taskObject);
        string robotLogPath = Path.Combine(robotPath, "EvvaDor_ProcessTaskLog.txt");

        // Log to both files
        LoggingUtils.Log(logPath, $"========== PROCESS TASK STARTED ==========", logger: null);
        LoggingUtils.Log(logPath, $"ProcessId: {taskObject.ProcessId}", logger: null);
        LoggingUtils.Log(logPath, $"Robot path: {robotPath}", logger: null);

        LoggingUtils.Log(robotLogPath, $"========== PROCESS TASK STARTED ==========", logger: null);
        LoggingUtils.Log(robotLogPath, $"ProcessId: {taskObject.ProcessId}", logger: null);
        LoggingUtils.Log(robotLogPath, $"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}", logger: null);

        string decryptedLogin = CryptoUtils.Decypher(taskObject.Credentials.Rdp.Login);

        // stop is set only by the exit or timeout branch of the wait loop, and each branch
        // replaces the default stopReason with its own text.
        bool stop = false;
        var stopReason = "RDP session could not be established";
        // Stays 0 when RDP is disabled, so any later ReleaseRdpSession only logs off sessions.
        var rdpProcessId = 0;

        if (!InstallationSettings.DebugDisableFreeRDP)
        {
            // Carries the real password and is passed only to the process; the log line below
            // builds a masked copy.
            var arguments = RDPArgumentsBuild(taskObject);
            var rdpExePath = Path.Combine(ToolsPath, "wfreerdp.exe");

            await ReportStage(taskObject, ProcessStage.SessionStarting, $"opening an RDP session for '{decryptedLogin}'");

            LoggingUtils.Log(logPath, $"Starting RDP session for user: {decryptedLogin}", logger: null);
            LoggingUtils.Log(logPath, $"RDP host: {RdpHost}", logger: null);
            LoggingUtils.Log(logPath, $"RDP command: wfreerdp.exe {RDPArgumentsBuild(taskObject, maskPassword: true)}", logger: null);

            LoggingUtils.Log(robotLogPath, $"[RDP] Starting RDP session for user: {decryptedLogin} on {RdpHost}", logger: null);

            // Checked before any session is opened, so a broken installation abandons the task
            // without using a licence.
            if (!File.Exists(rdpExePath))
            {
                LoggingUtils.Log(logPath, $"FATAL: wfreerdp.exe not found at {rdpExePath}", logger: null, logLevel: LogLevel.Error);
                LoggingUtils.Log(robotLogPath, $"[RDP] ERROR: wfreerdp.exe is missing", logger: null, logLevel: LogLevel.Error);
                await AbandonTask(taskObject, "wfreerdp.exe is missing", logPath, robotLogPath);
                return;
            }

            // The using declaration only disposes the Process handle when the method ends; it does
            // not stop wfreerdp, which must outlive this method.
            ProcessManager processManager = new ProcessManager();
            using Process rdpProcess = processManager.CreateProcess(
                rdpExePath,
                arguments
            );

            rdpProcessId = rdpProcess.Id;
            LoggingUtils.Log(logPath, $"RDP process started with PID: {rdpProcess.Id}", logger: null);

            // Remembered until the session is released, so the session can still be
            // found if this service stops before the runner has written its lock.
            try
            {
                File.WriteAllLines(
                    SessionMarkerPath(robotPath),
                    new[] { rdpProcess.Id.ToString(), DateTimeOffset.Now.ToString("o") });
            }
            catch (Exception markerEx)
            {
                LoggingUtils.Log(logPath, $"Could not write session marker: {markerEx.Message} - the watchdog will not see this task if the runner fails to start.", logger: null, logLevel: LogLevel.Warning);
            }

            LoggingUtils.Log(robotLogPath, $"[RDP] Process started with PID: {rdpProcess.Id}", logger: null);

            // Wait for the RDP session to become active.
            // A timeout or a failed logon stops the task.
            int rdpSessionActiveMaxWaitTimeSeconds = taskObject.Config?.SecondsFor(ProcessStage.SessionStarting)
                ?? InstallationSettings.RdpSessionTimeoutSeconds;

            if (rdpSessionActiveMaxWaitTimeSeconds <= 0)
                rdpSessionActiveMaxWaitTimeSeconds = 120;

            LoggingUtils.Log(logPath, $"Waiting up to {rdpSessionActiveMaxWaitTimeSeconds}s for user '{decryptedLogin}' to become active...", logger: null);
            LoggingUtils.Log(robotLogPath, $"[RDP] Waiting for user to become active (max {rdpSessionActiveMaxWaitTimeSeconds} seconds)...", logger: null);

            DateTime rdpSessionActiveWaitStartTime = DateTime.Now;
            int attemptCount = 0;

            // Polls every 2.5 seconds, so a 120 s limit allows about 48 checks. Thread.Sleep
            // blocks the thread running this async method between polls.
            while (!IsUserActive(decryptedLogin))
            {
                // Tested before the timeout, so a failed logon ends the wait right away with
                // wfreerdp's exit code instead of after the full timeout.
                if (rdpProcess.HasExited)
                {
                    stop = true;
                    LoggingUtils.Log(logPath, $"wfreerdp.exe exited prematurely with code {rdpProcess.ExitCode} - the RDP logon failed.", logger: null, logLevel: LogLevel.Error);
                    LoggingUtils.Log(logPath, "Check the robot account password (configurator, Robot accounts tab - 'Check logon') and whether NLA is satisfied.", logger: null, logLevel: LogLevel.Error);
                    LoggingUtils.Log(robotLogPath, $"[RDP] ERROR: wfreerdp.exe exited with code {rdpProcess.ExitCode}", logger: null, logLevel: LogLevel.Error);
                    // Replaces the generic stop reason with a description built from wfreerdp's
                    // exit code; this text is what the platform receives.
                    stopReason = RdpDiagnosis.Describe(rdpProcess.ExitCode);
                    LoggingUtils.Log(logPath, stopReason, logger: null, logLevel: LogLevel.Error);
                    LoggingUtils.Log(robotLogPath, $"[RDP] {stopReason}", logger: null, logLevel: LogLevel.Error);
                    break;
                }

                // The limit is exceeded only when elapsed time is strictly greater than it, so a
                // 120 s limit stops on the first check after 120 s.
                if ((DateTime.Now - rdpSessionActiveWaitStartTime).TotalSeconds > rdpSessionActiveMaxWaitTimeSeconds)
                {
                    stop = true;
                    LoggingUtils.Log(logPath, $"TIMEOUT: User '{decryptedLogin}' did not become active within {rdpSessionActiveMaxWaitTimeSeconds} seconds", logger: null, logLevel: LogLevel.Error);
                    LoggingUtils.Log(robotLogPath, $"[RDP] ERROR: Timeout waiting for user activation", logger: null, logLevel: LogLevel.Error);
                    stopReason = $"RDP session for '{decryptedLogin}' did not become active within {rdpSessionActiveMaxWaitTimeSeconds} s";
                    break;
                }

                attemptCount++;
                LoggingUtils.Log(logPath, $"  Waiting... attempt {attemptCount} ({(DateTime.Now - rdpSessionActiveWaitStartTime).TotalSeconds:F0}s elapsed)", logger: null);

                Thread.Sleep(2500);
            }

            if (!stop)
            {
                LoggingUtils.Log(logPath, $"User '{decryptedLogin}' is now active after {(DateTime.Now - rdpSessionActiveWaitStartTime).TotalSeconds:F0}s", logger: null);
                LoggingUtils.Log(robotLogPath, $"[RDP] User activated successfully after {(DateTime.Now - rdpSessionActiveWaitStartTime).TotalSeconds:F0}s", logger: null);
            }
        }
        else
        {
            LoggingUtils.Log(logPath, "DebugDisableFreeRDP is TRUE - skipping RDP session", logger: null, logLevel: LogLevel.Warning);
            LoggingUtils.Log(logPath, "WARNING: without an RDP session there is no user token, so launching the robot will fail unless someone is already logged on as this user.", logger: null, logLevel: LogLevel.Warning);
            LoggingUtils.Log(robotLogPath, $"[RDP] Skipped (DebugDisableFreeRDP=true)", logger: null, logLevel: LogLevel.Warning);

            // With RDP disabled, the robot can only start if the account already has an active
            // session, so without one the task is abandoned at once.
            if (!IsUserActive(decryptedLogin))
            {
                LoggingUtils.Log(logPath, $"FATAL: no active session for '{decryptedLogin}' and RDP is disabled. Set debugDisableFreeRDP=false in Tools\\Settings.json.", logger: null, logLevel: LogLevel.Error);
                await AbandonTask(taskObject, $"no active session for '{decryptedLogin}' while debugDisableFreeRDP=true", logPath, robotLogPath);
                return;
            }
        }

        if (stop)
        {
            LoggingUtils.Log(logPath, $"ProcessTask stopped - RDP session could not be established", logger: null, logLevel: LogLevel.Error);
            LoggingUtils.Log(robotLogPath, $"[ERROR] Process stopped - RDP session failed to start", logger: null, logLevel: LogLevel.Error);
            // Kills the client that was started, logs off its sessions and removes the marker
            // before abandoning, so the licence is not kept by a failed logon.
            ReleaseRdpSession(rdpProcessId, decryptedLogin, null!, logPath);
            TryDelete(SessionMarkerPath(robotPath));
            await AbandonTask(taskObject, stopReason, logPath, robotLogPath);
            return;
        }

        LoggingUtils.Log(logPath, $"Waiting 5 seconds before starting UserProcessRunner...", logger: null);
        LoggingUtils.Log(robotLogPath, $"[DELAY] Waiting 5 seconds before starting robot runner...", logger: null);
        // A fixed five-second pause after the session becomes active; it blocks the calling
        // thread.
        Thread.Sleep(5000);

        var userProcessRunnerPath = Path.Combine(AppContext.BaseDirectory, "EvvaDor.WindowsFlow.UserProcessRunner.exe");
        // Argument order is robot folder, ProcessId, height, width, login; the paths and login are
        // quoted, the two numbers are not.
        var userProcessRunnerArgs = $"\"{robotPath}\" \"{taskObject.ProcessId}\" {taskObject.Credentials.Rdp.Resolution.Height} {taskObject.Credentials.Rdp.Resolution.Width} \"{CryptoUtils.Decypher(taskObject.Credentials.Rdp.Login)}\"";
        var debugLogPath = Path.Combine(robotPath, "StartProcessAsCurrentUser_DEBUG.txt");

        LoggingUtils.Log(logPath, $"Starting UserProcessRunner...", logger: null);
        LoggingUtils.Log(logPath, $"  Path: {userProcessRunnerPath}", logger: null);
        LoggingUtils.Log(logPath, $"  Args: {userProcessRunnerArgs}", logger: null);
        LoggingUtils.Log(logPath, $"  User: {CryptoUtils.Decypher(taskObject.Credentials.Rdp.Login)}", logger: null);
        LoggingUtils.Log(logPath, $"  Debug log: {debugLogPath}", logger: null);

        LoggingUtils.Log(robotLogPath, $"[RUNNER] Starting UserProcessRunner...", logger: null);
        LoggingUtils.Log(robotLogPath, $"[RUNNER] Arguments: {userProcessRunnerArgs}", logger: null);
        LoggingUtils.Log(robotLogPath, $"[RUNNER] Debug log will be at: {debugLogPath}", logger: null);

        try
        {
            // The blocking launch runs on a pool thread; an exception it throws surfaces at the
            // await and lands in the catch below.
            await Task.Run(() =>
            {
                ProcessExtensions.ProcessExtensions.StartProcessAsCurrentUser(
                    userProcessRunnerPath,
                    AccountName.Canonical(CryptoUtils.Decypher(taskObject.Credentials.Rdp.Login)),
                    userProcessRunnerArgs,
                    AppContext.BaseDirectory,
                    windowStyle: true,
                    debugLogPath: debugLogPath
                );
            });

            LoggingUtils.Log(logPath, $"UserProcessRunner started successfully", logger: null);
            LoggingUtils.Log(robotLogPath, $"[RUNNER] UserProcessRunner started successfully", logger: null);
            LoggingUtils.Log(robotLogPath, $"[RUNNER] RobotRunner should now be executing...", logger: null);
            LoggingUtils.Log(robotLogPath, $"[RUNNER] Check logs.txt and EvvaDor_RobotRunnerLog.txt for robot execution details", logger: null);
        }
        catch (Exception ex)
        {
            LoggingUtils.Log(logPath, $"ERROR starting UserProcessRunner: {ex.Message}", logger: null, logLevel: LogLevel.Error);
            LoggingUtils.Log(logPath, $"Stack trace: {ex.StackTrace}", logger: null, logLevel: LogLevel.Error);
            LoggingUtils.Log(robotLogPath, $"[ERROR] Failed to start UserProcessRunner: {ex.Message}", logger: null, logLevel: LogLevel.Error);
            LoggingUtils.Log(robotLogPath, $"[ERROR] Stack trace: {ex.StackTrace}", logger: null, logLevel: LogLevel.Error);

            // The launch diagnostics are appended to the run log on both the failure and the
            // success path.
            ExecutionLog.AppendFileContents(robotPath, debugLogPath, "StartProcessAsCurrentUser");
            // Only a session this method opened is released; with RDP disabled the user's existing
            // session is left alone.
            if (!InstallationSettings.DebugDisableFreeRDP)
            {
                ReleaseRdpSession(rdpProcessId, decryptedLogin, null, logPath);
            }
            // On success the marker stays in place; only this failure path and the RDP failure
            // path remove it.
            TryDelete(SessionMarkerPath(robotPath));
            await AbandonTask(taskObject, $"the robot runner could not be started in the session of '{decryptedLogin}': {ex.Message}", logPath, robotLogPath);
            return;
        }

        // Keep the launch diagnostics in the run log.
        ExecutionLog.AppendFileContents(robotPath, debugLogPath, "StartProcessAsCurrentUser");

        LoggingUtils.Log(logPath, $"========== PROCESS TASK FINISHED ==========", logger: null);
        LoggingUtils.Log(robotLogPath, $"========== PROCESS TASK FINISHED ==========", logger: null);
    }
}
