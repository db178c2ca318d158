using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading.Tasks;
using EvvaDor.WindowsFlow.ClassLibrary.AMQ.Model;
using EvvaDor.WindowsFlow.ClassLibrary.Model;
using EvvaDor.WindowsFlow.ClassLibrary.Processes.Model;
using EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ;

namespace EvvaDor.WindowsFlow.ClassLibrary
{
    /// <summary>
    /// Last line of defence against a robot that runs forever.
    ///
    /// It walks the queued task copies and, when a task has been sitting on one stage for longer
    /// than the limit configured for that stage, it stops the runner and ends the task with
    /// <c>SYSTEM_ERROR</c>. A task whose runner never started after its RDP session was opened
    /// is ended the same way.
    /// </summary>
    public static class TaskWatchdog
    {
        /// <summary>Enforce the per-stage limits for every task that lives on this machine.</summary>
        public static async Task Enforce(ILogger logger)
        {
            // The watchdog log sits beside the service binaries, not in any task folder, so it
            // survives the removal of task files.
            string logPath = Path.Combine(AppContext.BaseDirectory, "EvvaDor_WatchdogLog.txt");

            // Each queued task copy is checked independently; the catch below keeps one failure
            // from ending the pass.
            foreach (string tempTaskObjectPath in Utils.GetTempTaskObjects())
            {
                try
                {
                    await EnforceForTask(tempTaskObjectPath, logger, logPath);
                }
                catch (Exception ex)
                {
                    // One broken task folder must not stop the others from being checked.
                    LoggingUtils.Log(logPath,
                        $"Watchdog failed for {Path.GetFileName(tempTaskObjectPath)}: {ex.Message}",
                        logger, LogLevel.Warning);
                }
            }
        }

        private static async Task EnforceForTask(string tempTaskObjectPath, ILogger logger, string logPath)
        {
            TaskObject taskObject = Utils.ReadFromJson<TaskObject>(File.ReadAllText(tempTaskObjectPath));

            // Only tasks with an RDP login are watched, because both abort paths decrypt that
            // login to log off or release the session.
            if (taskObject?.Credentials?.Rdp == null || string.IsNullOrEmpty(taskObject.Credentials.Rdp.Login))
                return;

            string robotPath = Utils.RobotPath(taskObject);
            string statusFile = Path.Combine(robotPath, $"status_{taskObject.ProcessId}.json");

            if (!File.Exists(statusFile))
            {
                // The runner never wrote a status file - check whether it started at all.
                await EnforceRunnerStart(taskObject, robotPath, tempTaskObjectPath, logger, logPath);
                return;
            }

            ProcessProgress progress = Utils.LoadFromJson<ProcessProgress>(statusFile);

            // A status file without a stage or a change time gives nothing to measure, so the task
            // is left alone.
            if (progress?.CurrentStage == null || progress.CurrentStageChangedAt == null)
                return;

            ProcessStage stage = progress.CurrentStage.Value;
            int? limit = taskObject.Config?.SecondsFor(stage);

            if (limit == null)
                return;   // stage not configured -> no limit

            // CurrentStageChangedAt is Unix milliseconds, and the integer division truncates to
            // whole seconds. For example, a stage entered 125,400 ms ago gives 125 s, so with a
            // 120 s limit the task is aborted. An elapsed time equal to the limit is still
            // allowed.
            long elapsed = (DateTimeOffset.Now.ToUnixTimeMilliseconds() - progress.CurrentStageChangedAt.Value) / 1000;

            if (elapsed <= limit.Value)
                return;

            string stageName = ProcessStageConverter.ToWireName(stage);
            string message =
                $"stage {stageName} exceeded the {limit.Value}s limit " +
                $"(running for {elapsed}s) and the task was aborted by the agent";

            LoggingUtils.Log(logPath, $"TIMEOUT: task {taskObject.ProcessId} stuck on {stageName} for {elapsed}s (limit {limit.Value}s). Aborting.",
                logger, LogLevel.Error);

            // The platform is told before any cleanup. KillRunner, LogOffRobotSession,
            // DropQueuedCopy and MarkFailed each catch their own errors, so a failure in one does
            // not skip the rest.
            if (Utils.StatusPublisher != null)
                await Utils.StatusPublisher.Finished(taskObject, TaskObjectStatus.SystemError, null, message);
            else
                LoggingUtils.Log(logPath, "No status publisher configured - the platform will NOT learn about this timeout.", logger, LogLevel.Warning);

            ExecutionLog.Append(robotPath, "Watchdog", LogLevel.Error, $"TIMEOUT: {message}");

            KillRunner(robotPath, taskObject.ProcessId, logger, logPath);
            LogOffRobotSession(taskObject, robotPath, logger, logPath);

            DropQueuedCopy(tempTaskObjectPath, taskObject.ProcessId, logger, logPath);
            // This runs last and reuses the progress already loaded, so the status file is
            // rewritten with only the state changed.
            MarkFailed(progress, statusFile, logger, logPath);
        }

        /// <summary>
        /// There is no status file: the runner never wrote one. Nothing is done while there is no
        /// session marker, while the task is still being processed on this machine, or while the
        /// runner process is alive.
        ///
        /// Otherwise, when the RDP session was opened longer than <c>RunnerStartTimeoutSeconds</c>
        /// ago, the task is ended with a system error and the session is released.
        /// </summary>
        private static async Task EnforceRunnerStart(TaskObject taskObject, string robotPath, string tempTaskObjectPath, ILogger logger, string logPath)
        {
            string markerPath = Utils.SessionMarkerPath(robotPath);

            // All three guards must pass. With no marker there is no session to release. A task
            // still being processed or with a live runner may yet write its status file.
            if (!File.Exists(markerPath) || Utils.IsBeingProcessed(taskObject.ProcessId) || Utils.IsRunnerAlive(robotPath, out _))
                return;

            // A zero or negative RunnerStartTimeoutSeconds means "not set", so the 600 s default
            // applies.
            int limit = Utils.InstallationSettings.RunnerStartTimeoutSeconds > 0
                ? Utils.InstallationSettings.RunnerStartTimeoutSeconds
                : 600;

            // The marker's last write time is taken as the moment the session was opened. Both
            // sides use local time, so the difference is not skewed by the time zone.
            if ((DateTime.Now - File.GetLastWriteTime(markerPath)).TotalSeconds <= limit)
                return;

            // This is decrypted only when a timeout is certain; it is used both in the reason text
            // and to release the session.
            string login = CryptoUtils.Decypher(taskObject.Credentials.Rdp.Login);
            string reason = $"the robot runner did not start within {limit}s after the RDP session of '{login}' was opened " +
                $"(see StartProcessAsCurrentUser_DEBUG.txt and UserProcessRunner_Emergency.txt in the task folder); the session was closed";

            LoggingUtils.Log(logPath, "TIMEOUT: task " + taskObject.ProcessId + " - " + reason, logger, LogLevel.Error);
            ExecutionLog.Append(robotPath, "Watchdog", LogLevel.Error, $"TIMEOUT: {reason}");

            if (Utils.StatusPublisher != null)
                await Utils.StatusPublisher.SystemError(taskObject, reason);
            else
                LoggingUtils.Log(logPath, "No status publisher configured - the platform will NOT learn about this failure.", logger, LogLevel.Warning);

            // The result file records the failure inside the task folder as well as on the
            // platform, written by "service".
            RunResultFile.TryWrite(robotPath, TaskObjectStatus.SystemError, null, reason, "service", null);

            // The marker is read here, before it is deleted below. Once the marker is gone, later
            // passes return early for this task, even if the queued copy could not be dropped.
            Utils.ReleaseRdpSession(Utils.ReadSessionMarker(robotPath), login, logger, logPath);
            DropQueuedCopy(tempTaskObjectPath, taskObject.ProcessId, logger, logPath);

            try
            {
                File.Delete(markerPath);
            }
            catch (Exception ex)
            {
                LoggingUtils.Log(logPath, $"Task {taskObject.ProcessId}: could not remove {markerPath}: {ex.Message}", logger, LogLevel.Warning);
            }
        }

        /// <summary>Kill the runner that is stuck (its PID is in <c>runner.lock</c>).</summary>
        private static void KillRunner(string robotPath, string processId, ILogger logger, string logPath)
        {
            string runnerLockFile = Utils.RunnerLockPath(robotPath);

            if (!File.Exists(runnerLockFile))
            {
                LoggingUtils.Log(logPath, $"Task {processId}: no runner.lock - nothing to kill (the runner may have already exited).",
                    logger, LogLevel.Warning);
                return;
            }

            try
            {
                // A lock file that does not hold a number kills nothing, but execution still
                // reaches the delete below.
                if (int.TryParse(File.ReadAllText(runnerLockFile).Trim(), out int pid))
                {
                    Utils.KillProcess(pid);

                    LoggingUtils.Log(logPath, $"Task {processId}: killed runner process {pid}.", logger, LogLevel.Warning);
                }

                // Only after the kill went through - if it fails the lock stays.
                File.Delete(runnerLockFile);
            }
            catch (Exception ex)
            {
                LoggingUtils.Log(logPath, $"Task {processId}: could not kill the runner: {ex.Message}", logger, LogLevel.Error);
            }
        }

        /// <summary>Log the robot account's sessions off after the timeout.</summary>
        private static void LogOffRobotSession(TaskObject taskObject, string robotPath, ILogger logger, string logPath)
        {
            try
            {
                string login = CryptoUtils.Decypher(taskObject.Credentials.Rdp.Login);
                int loggedOff = Utils.LogoffUserSessions(login, logger, logPath);

                ExecutionLog.Append(robotPath, "Watchdog", LogLevel.Warning,
                    $"Logged off {loggedOff} session(s) of '{login}' after the timeout.");
            }
            catch (Exception ex)
            {
                LoggingUtils.Log(logPath, $"Task {taskObject.ProcessId}: could not log off the robot session: {ex.Message}. " +
                    $"It keeps the RDS licence until logged off by hand.", logger, LogLevel.Error);
            }
        }

        /// <summary>Drop the queued copy - otherwise the task is retried every minute.</summary>
        private static void DropQueuedCopy(string tempTaskObjectPath, string processId, ILogger logger, string logPath)
        {
            try
            {
                // The existence check avoids an exception when the copy is already gone; a missing
                // copy is not an error.
                if (File.Exists(tempTaskObjectPath))
                    File.Delete(tempTaskObjectPath);
            }
            catch (Exception ex)
            {
                LoggingUtils.Log(logPath, $"Task {processId}: could not remove the queued copy: {ex.Message}. " +
                    $"It WILL be retried every minute.", logger, LogLevel.Error);
            }
        }

        /// <summary>Mark the task as failed in its status file.</summary>
        private static void MarkFailed(ProcessProgress progress, string statusFile, ILogger logger, string logPath)
        {
            try
            {
                // A null OverallStatus throws here and ends up as a warning below; the task's
                // other cleanup has already happened.
                progress.OverallStatus.State = EvvaDorTaskState.Failed;
                Utils.SaveToJson(progress, statusFile);
            }
            catch (Exception ex)
            {
                LoggingUtils.Log(logPath, $"Could not mark the task as failed in {statusFile}: {ex.Message}", logger, LogLevel.Warning);
            }
        }
    }
}
