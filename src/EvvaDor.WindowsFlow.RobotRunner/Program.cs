/*
 * Runs one robot task in the agent session and reports its outcome. It takes the robot folder,
 * process id, login and an optional screen recorder PID from the command line, loads installation
 * settings, and keeps per-phase progress in a status JSON in the robot folder. A later launch for
 * the same id therefore skips or reuses earlier results. After claiming the task with a lock file
 * and opening a RabbitMQ channel for status messages, it runs the CLI's init, env and run phases
 * in that order and stops at the first non-zero return code. It then turns the phase return codes
 * into a final result, writes the result file, sends the final status with retries, uploads
 * artifacts and logs off the RDP session. The local functions share processProgress, statusFile,
 * taskObjectForStatus and statusPublisher with Main, and each state change is saved to disk before
 * the next step.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using EvvaDor.WindowsFlow.ClassLibrary;
using EvvaDor.WindowsFlow.ClassLibrary.AMQ.Model;
using EvvaDor.WindowsFlow.ClassLibrary.Model;
using EvvaDor.WindowsFlow.ClassLibrary.Processes;
using EvvaDor.WindowsFlow.ClassLibrary.Processes.Model;
using EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ;

namespace EvvaDor.WindowsFlow.RobotRunner;

class Program
{
    static async Task Main(string[] args)
    {
        // GetCommandLineArgs puts the executable path at index 0, unlike the args parameter, so
        // the robot path is index 1, the process id is index 2 and the login is index 3. A launch
        // with only the executable and a robot path throws "ProcessId missing" before anything is
        // logged.
        string[] commandLine = Environment.GetCommandLineArgs();
        if (commandLine.Length <= 1)
        {
            throw new ArgumentException("RobotPath missing");
        }
        string robotPath = commandLine[1];
        if (commandLine.Length <= 2)
        {
            throw new ArgumentException("ProcessId missing");
        }
        string processId = commandLine[2];
        if (commandLine.Length <= 3)
        {
            throw new ArgumentException("Login missing");
        }
        string login = commandLine[3];
        // The recorder PID is optional. A missing or unparsable fourth argument leaves 0, which
        // the diagnostics print as "N/A".
        int screenRecorderPid = 0;
        if (commandLine.Length > 4)
        {
            int.TryParse(commandLine[4], out screenRecorderPid);
        }

        // Create a diagnostic log file to track the execution
        string diagnosticLogFile = Path.Combine(robotPath, "EvvaDor_RobotRunner_CRASH.txt");
        // Startup details go to a crash file in the robot folder first, so a launch that dies
        // before the execution log exists still leaves a trace there.
        try
        {
            ExecutionLog.AppendAndMirror(diagnosticLogFile, "========== ROBOT RUNNER STARTED ==========\n");
            ExecutionLog.AppendAndMirror(diagnosticLogFile, $"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n");
            ExecutionLog.AppendAndMirror(diagnosticLogFile, "Process ID: " + processId + "\n");
            ExecutionLog.AppendAndMirror(diagnosticLogFile, "Login: " + login + "\n");
            ExecutionLog.AppendAndMirror(diagnosticLogFile, "Screen Recorder PID: " + (screenRecorderPid > 0 ? screenRecorderPid.ToString() : "N/A") + "\n");
            ExecutionLog.AppendAndMirror(diagnosticLogFile, $"Arguments Count: {commandLine.Length}\n");
            ExecutionLog.AppendAndMirror(diagnosticLogFile, "Robot Path (arg1): " + robotPath + "\n");
            ExecutionLog.AppendAndMirror(diagnosticLogFile, "==========================================\n\n");
        }
        catch (Exception logEx)
        {
            // If we can't write to the main log, try to write to temp
            string emergencyLog = Path.Combine(Path.GetTempPath(), "RobotRunner_CRASH_" + processId + ".txt");
            // These fallback writes to the temp folder sit outside any try, so if they also fail
            // the exception leaves Main. The file name carries the process id, which keeps runs of
            // different tasks apart.
            ExecutionLog.AppendAndMirror(emergencyLog, "CRITICAL: Could not create crash log: " + logEx.Message + "\n");
            ExecutionLog.AppendAndMirror(emergencyLog, "Stack: " + logEx.StackTrace + "\n");
        }

        // DIAGNOSTIC: Write to console immediately to verify the process started
        Console.WriteLine("=============================================================");
        Console.WriteLine("  EVVADOR ROBOT RUNNER - STARTUP DIAGNOSTICS");
        Console.WriteLine("=============================================================");
        Console.WriteLine();
        Console.WriteLine("1. COMMAND LINE ARGUMENTS:");
        Console.WriteLine("   Process ID: " + processId);
        Console.WriteLine("   Login: " + login);
        Console.WriteLine("   Screen Recorder PID: " + (screenRecorderPid > 0 ? screenRecorderPid.ToString() : "N/A"));
        Console.WriteLine();

        if (!string.IsNullOrEmpty(diagnosticLogFile))
        {
            ExecutionLog.AppendAndMirror(diagnosticLogFile, "[STARTUP] Console diagnostics started\n");
        }

        // Load installation settings
        string settingsPath = Path.Combine(Utils.ToolsPath, "Settings.json");
        Console.WriteLine("2. CONFIGURATION FILE:");
        Console.WriteLine("   Path: " + settingsPath);
        Console.WriteLine("   Exists: " + (File.Exists(settingsPath) ? "YES" : "NO"));
        Console.WriteLine();

        if (!string.IsNullOrEmpty(diagnosticLogFile))
        {
            ExecutionLog.AppendAndMirror(diagnosticLogFile, "[CONFIG] Tools Path: " + Utils.ToolsPath + "\n");
            ExecutionLog.AppendAndMirror(diagnosticLogFile, $"[CONFIG] Settings.json exists: {File.Exists(settingsPath)}\n");
        }

        InstallationSettings installationSettings;
        try
        {
            if (!string.IsNullOrEmpty(diagnosticLogFile))
            {
                ExecutionLog.AppendAndMirror(diagnosticLogFile, "[CONFIG] Loading InstallationSettings...\n");
            }

            // A settings load failure is logged to the console and the crash file and then
            // rethrown. The runner stops before it touches the status file or the broker.
            installationSettings = Utils.InstallationSettings;

            if (!string.IsNullOrEmpty(diagnosticLogFile))
            {
                ExecutionLog.AppendAndMirror(diagnosticLogFile, "[CONFIG] InstallationSettings loaded successfully\n");
            }

            Console.WriteLine("3. CONFIGURATION LOADED:");
            Console.WriteLine("   Broker URL: " + installationSettings.BrokerConsoleUrl);
            Console.WriteLine("   Broker Login: " + installationSettings.BrokerConsoleLogin);
            Console.WriteLine("   Destination Folder: " + installationSettings.DestinationFolder);
            Console.WriteLine($"   Debug Disable FreeRDP: {installationSettings.DebugDisableFreeRDP}");
            Console.WriteLine();
        }
        catch (Exception configEx)
        {
            Console.WriteLine("ERROR: Failed to load configuration: " + configEx.Message);
            if (!string.IsNullOrEmpty(diagnosticLogFile))
            {
                ExecutionLog.AppendAndMirror(diagnosticLogFile, "[CONFIG] EXCEPTION: " + configEx.Message + "\n");
                ExecutionLog.AppendAndMirror(diagnosticLogFile, "[CONFIG] Stack: " + configEx.StackTrace + "\n");
            }
            throw;
        }

        if (!string.IsNullOrEmpty(diagnosticLogFile))
        {
            ExecutionLog.AppendAndMirror(diagnosticLogFile, "[PATHS] Destination folder: " + installationSettings.DestinationFolder + "\n");
            ExecutionLog.AppendAndMirror(diagnosticLogFile, "[PATHS] Using robotPath from arguments: " + robotPath + "\n");
        }

        // Every run file is keyed by the process id. For id "42" the status file is status_42.json
        // in the robot folder, and the temporary task object lives under the installation's
        // destination folder rather than the robot folder.
        var statusFile = Path.Combine(robotPath, "status_" + processId + ".json");
        var tempTaskObjectPath = Path.Combine(installationSettings.DestinationFolder, Utils.TaskObjectTempFolder, Utils.TaskObjectTemplate + processId + ".json");
        var executionLogFile = Path.Combine(robotPath, "logs.txt");

        if (!string.IsNullOrEmpty(diagnosticLogFile))
        {
            ExecutionLog.AppendAndMirror(diagnosticLogFile, "[PATHS] Robot path: " + robotPath + "\n");
            ExecutionLog.AppendAndMirror(diagnosticLogFile, "[PATHS] Execution log: " + executionLogFile + "\n");
        }

        Console.WriteLine("4. ROBOT PATHS:");
        Console.WriteLine("   Robot Path: " + robotPath);
        Console.WriteLine("   Status File: " + statusFile);
        Console.WriteLine("   Temp Task Object: " + tempTaskObjectPath);
        Console.WriteLine("   Log File: " + robotPath + "\\EvvaDor_RobotRunnerLog.txt");
        Console.WriteLine("   Execution Log: " + executionLogFile);
        Console.WriteLine();

        if (!string.IsNullOrEmpty(diagnosticLogFile))
        {
            ExecutionLog.AppendAndMirror(diagnosticLogFile, "[INIT] Creating EvvaDorCliManager...\n");
        }

        // The manager is configured through fluent With* calls before each RunEvvaDorInCMD call.
        // The timeout, the phase and the extra environment set on it carry over between phases
        // unless they are set again.
        var evvaDorCliManager = new EvvaDorCliManager("", robotPath);
        var processProgress = new ProcessProgress();
        var taskStartedAt = DateTime.Now;
        // These are declared before any local function that uses them. MarkStageAsync, AbortRun
        // and FallbackSecondsFor capture the variables themselves, so later assignments are what
        // those functions see.
        TaskObject? taskObjectForStatus = null;
        RabbitMqObject? rabbitMq = null;
        StatusPublisher? statusPublisher = null;

        if (!string.IsNullOrEmpty(diagnosticLogFile))
        {
            ExecutionLog.AppendAndMirror(diagnosticLogFile, "[INIT] EvvaDorCliManager created\n");
            ExecutionLog.AppendAndMirror(diagnosticLogFile, "[INIT] Creating execution log...\n");
        }

        // The first Log call creates logs.txt in the robot folder. If that fails, the exception is
        // recorded in the crash file and rethrown, because every later step reports through this
        // log.
        try
        {
            Log("=============================================================");
            Log("EXECUTION LOG FOR TASK: " + processId);
            if (!string.IsNullOrEmpty(diagnosticLogFile))
            {
                ExecutionLog.AppendAndMirror(diagnosticLogFile, "[INIT] Execution log created successfully at: " + executionLogFile + "\n");
            }
        }
        catch (Exception logCreateEx)
        {
            if (!string.IsNullOrEmpty(diagnosticLogFile))
            {
                ExecutionLog.AppendAndMirror(diagnosticLogFile, "[INIT] EXCEPTION creating execution log: " + logCreateEx.Message + "\n");
                ExecutionLog.AppendAndMirror(diagnosticLogFile, "[INIT] Stack: " + logCreateEx.StackTrace + "\n");
            }
            throw;
        }

        Log($"Started at: {DateTime.Now}");
        Log("User: " + login);
        Log("=============================================================");
        Log("");

        // This must run before the guards. It either creates the status file from the fresh
        // ProcessProgress or replaces processProgress with the saved one, and the guards below
        // read what it loaded.
        LoadInitialProcessProgressOrCreateNew();

        // Guard 1: Check if already started - only prevent if already Started
        if (processProgress.OverallStatus.State == EvvaDorTaskState.Started)
        {
            LoggingUtils.Log(robotPath + "\\EvvaDor_RobotRunnerLog.txt",
                "Task " + processId + " already started.", null, LogLevel.Warning);
            Log("[WARNING] Task " + processId + " already started. Skipping execution.", LogLevel.Warning);
            return;
        }

        // Guard 2: Check if already completed
        if (processProgress.OverallStatus.State == EvvaDorTaskState.Completed)
        {
            // A completed task only removes its leftover temporary task object and returns. The
            // status file, result file and broker are not touched again.
            LoggingUtils.Log(robotPath + "\\EvvaDor_RobotRunnerLog.txt",
                $"Task {processId} already completed. Deleting temporary task object {tempTaskObjectPath}.");
            Log("[INFO] Task " + processId + " already completed. Skipping execution.", LogLevel.Information);
            if (File.Exists(tempTaskObjectPath))
            {
                File.Delete(tempTaskObjectPath); // Cleanup leftover temp task object
            }

            return;
        }

        // Claim the task by leaving a runner lock file behind
        string runnerLockPath = Utils.RunnerLockPath(robotPath);
        // The lock file holds this process's PID. A write failure is logged as a warning and the
        // run still goes ahead.
        try { File.WriteAllText(runnerLockPath, Environment.ProcessId.ToString()); Log($"[LOCK] Claimed task as process {Environment.ProcessId}", LogLevel.Information); }
        catch (Exception lockEx) { Log("[LOCK] Could not write runner lock: " + lockEx.Message, LogLevel.Warning); }

        // Warn the user not to close the runner window
        try { Console.Title = "Evvador robot runner - task " + processId + " - do NOT close this window"; } catch { /* no console attached */ }

        // Closing the runner window or logging the session off would end this process silently.
        // Catch both and record the abort in the result file.
        using var onWindowClosed = PosixSignalRegistration.Create(PosixSignal.SIGHUP, _ => AbortRun("the robot runner window was closed while the task was running"));
        // In .NET on Windows, SIGHUP corresponds to the console window closing and SIGTERM to
        // logoff or shutdown. The `using` declarations keep both handlers registered until Main
        // returns, so they also cover artifact upload and logoff.
        using var onLogoff = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => AbortRun("the robot session was logged off or Windows shut down while the task was running"));

        // Invoked from a signal handler while the process is ending. It names the last stage
        // recorded locally and writes a Failed result file with that reason. The handler leaves
        // Cancel unset, so the default termination still follows after it returns.
        void AbortRun(string reason)
        {
            try
            {
                // When no stage was ever recorded, for example when the window closes before init
                // starts, the reason reads "(stage unknown)".
                string stage = processProgress.CurrentStage != null ? ProcessStageConverter.ToWireName(processProgress.CurrentStage.Value) : "unknown";
                Log($"[ABORT] {reason} (stage {stage})", LogLevel.Error);
                RunResultFile.TryWrite(robotPath, TaskObjectStatus.Failed, processProgress.CurrentStage, reason + " (stage " + stage + ")",
                    "robot runner", RunHistory.CurrentSessionId());
            }
            catch { /* nothing left to record */ }
        }

        // Update task status to started
        Log("[STEP 1] Updating task status to STARTED");
        // Update status and save to JSON immediately
        UpdateEvvaDorTaskStatus(
            processProgress.OverallStatus,
            EvvaDorTaskState.Started, 0);
        // The Started state saved just above is what Guard 1 finds on any later launch for this
        // process id. From here on the status file marks the task as in progress.
        Log("[STEP 1] Status updated successfully. Status file: " + statusFile);

        taskObjectForStatus = null;
        // The task object supplies the execution and scenario ids for status messages, per-stage
        // timeouts from the platform and the RDP recording flag. Every later read goes through
        // null-conditional access, so a missing or unreadable file weakens reporting but does not
        // stop the run.
        try
        {
            string taskObjectPath = Path.Combine(robotPath, "taskObject.json");
            if (File.Exists(taskObjectPath))
            {
                taskObjectForStatus = Utils.ReadFromJson<TaskObject>(File.ReadAllText(taskObjectPath));
            }
            else
            {
                Log("[STATUS] taskObject.json not found at " + taskObjectPath + " - status messages will carry no execution_id", LogLevel.Warning);
            }
        }
        catch (Exception readEx)
        {
            Log("[STATUS] Could not read taskObject.json: " + readEx.Message + " - status messages will carry no execution_id", LogLevel.Warning);
        }

        // Create task object result and send to AMQ
        // The status messages carry the execution id of this run
        TaskObjectResult taskObjectStatusToSend = new TaskObjectResult { ProcessId = processId, ExecutionId = taskObjectForStatus?.ExecutionId, ScenarioId = taskObjectForStatus?.ScenarioId };
        Log("[STEP 2] Connecting to RabbitMQ for status updates");

        Console.WriteLine("5. RABBITMQ CONNECTION:");
        // In debug mode connectionResult is set true without any broker, so the banner below
        // reports READY even though no channel exists.
        bool connectionResult = false;
        IChannel? channel = null;
        rabbitMq = null;

        if (installationSettings.DebugDisableRabbitMQ)
        {
            Console.WriteLine("   Status: DISABLED (debugDisableRabbitMQ = true)");
            Console.WriteLine("   Running in local test mode without RabbitMQ");
            Log("[STEP 2] RabbitMQ disabled in debug mode");
            connectionResult = true; // Skip RabbitMQ setup in debug mode
        }
        else
        {
            Console.WriteLine("   Connecting to: " + installationSettings.BrokerConsoleUrl);
            Console.WriteLine("   User: " + installationSettings.BrokerConsoleLogin);

            // The broker settings go into an in-memory configuration under the "RabbitMQ:" keys,
            // which is the form RabbitMqObject reads them in.
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?>
                {
                    { "RabbitMQ:Host", installationSettings.BrokerConsoleUrl },
                    { "RabbitMQ:User", installationSettings.BrokerConsoleLogin },
                    { "RabbitMQ:Password", installationSettings.BrokerConsolePassword }
                })
                .Build();

            // Connect to RabbitMQ - separate logic to keep it async
            try
            {
                // Connection and channel creation are both inside the try. Any exception, or a
                // false from CreateConnection, leaves connectionResult false and the robot still
                // runs.
                rabbitMq = new RabbitMqObject(null, configuration, Path.Combine(robotPath, "EvvaDor_RabbitMQLog.txt"));
                connectionResult = await rabbitMq.CreateConnection(false);
                if (connectionResult) channel = await rabbitMq.CreateChannel(false);
            }
            catch (Exception rabbitEx)
            {
                connectionResult = false;
                Log($"[STEP 2] RabbitMQ setup failed: {rabbitEx.GetType().Name}: {rabbitEx.Message}", LogLevel.Error);
            }

            if (connectionResult && channel != null && channel.IsOpen)
            {
                Console.WriteLine("   Status: SUCCESS - Connected to RabbitMQ, channel open");
                Log("[STEP 2] Connected to RabbitMQ: " + installationSettings.BrokerConsoleUrl);
            }
            else
            {
                Console.WriteLine("   Status: FAILED - the robot runs anyway, status reports will be retried");
                Log("[STEP 2] Could not connect to RabbitMQ (" + installationSettings.BrokerConsoleUrl + ") - the robot runs anyway; status reports will be retried", LogLevel.Warning);
            }
        }

        Console.WriteLine();
        Console.WriteLine("6. MINIO/S3 OBJECT STORAGE:");
        Console.WriteLine("   Configuration: DYNAMIC (provided in TaskObject)");
        Console.WriteLine("   Credentials: Will be decrypted from TaskObject at runtime");
        Console.WriteLine("   MinIO Log: " + Path.Combine(robotPath, "EvvaDor_MinioLog.txt"));
        Console.WriteLine("   Purpose:");
        Console.WriteLine("     - Download robot code from bucket");
        Console.WriteLine("     - Download requested data files");
        Console.WriteLine("     - Upload robot artifacts");
        Console.WriteLine();

        Console.WriteLine("=============================================================");
        // READY needs a successful connection plus either a channel or debug mode. A broker that
        // accepted the connection but gave no channel shows FAILED.
        Console.WriteLine("  ROBOT RUNNER: " + (connectionResult && (channel != null || installationSettings.DebugDisableRabbitMQ) ? "READY" : "FAILED"));
        Console.WriteLine("=============================================================");
        Console.WriteLine();

        // Publish via a channel that is reopened if it was closed
        statusPublisher = rabbitMq == null ? null : new StatusPublisher(async () =>
        {
            // The factory rebuilds the connection only when it is not open and then asks for a
            // fresh channel. The channel from step 2, possibly null, is handed to the publisher as
            // its starting channel. Without a RabbitMqObject there is no publisher, so every
            // status send and stage message is skipped.
            if (rabbitMq!.Connection?.IsOpen != true && !await rabbitMq.CreateConnection(true)) return null!;
            return await rabbitMq.CreateChannel(true);
        }, Path.Combine(robotPath, "EvvaDor_StatusLog.txt"), channel);

        Log("[STEP 3] Sending initial task status to RabbitMQ");
        // The initial "robot started" message carries only the process, execution and scenario
        // ids. Status and stage are filled in later by DecorateTaskObjectResult.
        if (!installationSettings.DebugDisableRabbitMQ && statusPublisher != null)
        {
            await statusPublisher.Send(taskObjectStatusToSend, "robot started");
            Log("[STEP 3] Initial status sent successfully");
        }
        else
        {
            Console.WriteLine("Skipping RabbitMQ status send (debug mode)");
            Log("[STEP 3] Skipped RabbitMQ status send (debug mode)");
        }

        Log("=============================================================");
        Log("[STEP 4] Starting robot execution phases (Init, Env, Run)");
        Log("=============================================================");

        // Preflight the agent machine: without evvador-cli.exe the phases would fail mid-run.
        bool cliAvailable = evvaDorCliManager.Preflight(robotPath + "\\EvvaDor_CliPreflightLog.txt");
        // Preflight writes its findings to EvvaDor_CliPreflightLog.txt, and the resolved CLI path
        // is copied into the execution log so a missing executable can be traced.
        Log("[PREFLIGHT] evvador-cli path: " + evvaDorCliManager.EvvaDorPath);
        Log($"[PREFLIGHT] evvador-cli available: {cliAvailable}", cliAvailable ? LogLevel.Information : LogLevel.Error);

        // Execute evvador-cli phases synchronously (Init, Env, Run)
        string? failureDescription = null;
        EvvaDorTaskState state;
        // Without the CLI no phase runs and no phase return codes exist. DecorateTaskObjectResult
        // therefore reaches its description branch and reports Failed with this text.
        if (!cliAvailable)
        {
            Log("[PREFLIGHT] Aborting phases - evvador-cli.exe is missing. See EvvaDor_CliPreflightLog.txt", LogLevel.Error);
            state = EvvaDorTaskState.Failed;
            failureDescription = "evvador-cli.exe is missing on the agent machine";
        }
        else
        {
            state = await ExecuteSequentialPhases();
        }

        Log("=============================================================");
        Log($"[STEP 4] Robot execution phases completed with state: {state}");
        Log("=============================================================");

        // The result file is written before the final broker send. A failed send or a later crash
        // still leaves the outcome on disk.
        DecorateTaskObjectResult(taskObjectStatusToSend, state, failureDescription);
        // Record the run outcome in the result file
        RunResultFile.TryWrite(robotPath, taskObjectStatusToSend.Status, taskObjectStatusToSend.Stage, taskObjectStatusToSend.Description,
            "robot runner", RunHistory.CurrentSessionId());

        Log("[STEP 5] Sending final task status to RabbitMQ");
        if (!installationSettings.DebugDisableRabbitMQ && statusPublisher != null)
        {
            // The count 4 and the 30-second interval are passed to SendWithRetry. A false return
            // means it gave up, and the failure is recorded only in the logs.
            if (await statusPublisher.SendWithRetry(taskObjectStatusToSend, "robot finished", 4, TimeSpan.FromSeconds(30)))
            {
                Log($"[STEP 5] Final status sent: {taskObjectStatusToSend.Status}");
            }
            else
            {
                Log($"[STEP 5] FINAL STATUS NOT DELIVERED ({taskObjectStatusToSend.Status}) - RabbitMQ unreachable, see EvvaDor_StatusLog.txt", LogLevel.Error);
            }
        }
        else
        {
            Console.WriteLine("Skipping RabbitMQ status send (debug mode)");
            Log("[STEP 5] Skipped RabbitMQ status send (debug mode)");
        }

        Log($"[STEP 6] Updating overall status to: {state}");
        // The overall status is persisted only after the final broker send. Until then the status
        // file may still read Started on success.
        UpdateEvvaDorTaskStatus(processProgress.OverallStatus, state, 0);

        // Cleanup and upload artifacts
        Log("[STEP 7] Starting cleanup and artifact upload");
        // The stage is recorded locally and, when a publisher and task object exist, announced to
        // the broker before the upload starts.
        await MarkStageAsync(ProcessStage.UploadingArtifacts, "uploading output, logs and session recording");
        await UploadArtifacts();
        Log("[STEP 7] Cleanup and artifact upload completed");

        // Logoff is skipped when FreeRDP is disabled in the settings, so the session stays open in
        // local test runs.
        if (!installationSettings.DebugDisableFreeRDP)
        {
            LoggingUtils.Log(robotPath + "\\EvvaDor_RobotRunnerLog.txt", "Logging user out.");
            await MarkStageAsync(ProcessStage.Cleanup, "logging out of the RDP session");
            Log("[STEP 8] Logging user out from RDP session");
            if (Utils.LogoutUser()) Log("[STEP 8] Logoff requested successfully");
            else Log("[STEP 8] LOGOFF FAILED - the session stays open and blocks the next task. See EvvaDor_UtilsLog.txt for the Win32 error.", LogLevel.Error);
        }

        // Release the claim now the task is finished
        try { if (File.Exists(runnerLockPath)) File.Delete(runnerLockPath); }
        catch (Exception lockEx) { Log("[LOCK] Could not remove runner lock: " + lockEx.Message, LogLevel.Warning); }

        // The closing banner records the final phase state, which can differ from the result-file
        // status. A timeout, for example, appears here as Failed and there as Timeout.
        Log("");
        Log("=============================================================");
        Log("EXECUTION COMPLETED: " + processId);
        Log($"Finished at: {DateTime.Now}");
        Log($"Final state: {state}");
        Log("=============================================================");


        // Returns the platform's per-stage seconds from the task object's config. It gives null
        // when the task object, its config or the entry is missing. TimeoutDescription treats null
        // as the local CLI timeout being in force.
        int? FallbackSecondsFor(ProcessStage stage)
        {
            return taskObjectForStatus?.Config?.SecondsFor(stage);
        }

        // The local record always happens. The broker message needs RabbitMQ enabled, a publisher
        // and a loaded task object, because the stage message is built from that task object.
        async Task MarkStageAsync(ProcessStage stage, string? detail = null)
        {
            RecordStageLocally(stage);
            if (installationSettings.DebugDisableRabbitMQ || statusPublisher == null || taskObjectForStatus == null)
            {
                return;
            }

            await statusPublisher.Stage(taskObjectForStatus, stage, detail);
        }

        // Skips the write when the stage has not changed, so repeated marks do not move
        // CurrentStageChangedAt. The timestamp is Unix milliseconds. A save failure is only
        // logged, so stage bookkeeping never stops a run.
        void RecordStageLocally(ProcessStage stage)
        {
            try
            {
                if (processProgress.CurrentStage == stage)
                {
                    return;
                }

                processProgress.CurrentStage = stage;
                processProgress.CurrentStageChangedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                Utils.SaveToJson(processProgress, statusFile);
            }
            catch (Exception ex)
            {
                Log($"[STATUS] Could not record stage {stage} locally: {ex.Message}", LogLevel.Warning);
            }
        }

        // Each phase runs only if the previous one returned 0. With init 0, env 1 and run never
        // started, the result is Failed and the run phase keeps its default status.
        async Task<EvvaDorTaskState> ExecuteSequentialPhases()
        {
            // Execute init phase first
            Log("[PHASE 1] Init Phase - Starting evvador-cli init", LogLevel.Information);
            var initResult = await ExecuteInitPhase();
            if (initResult != 0)
            {
                LoggingUtils.Log(robotPath + "\\EvvaDor_RobotRunnerLog.txt",
                    "Init phase failed. Discontinuing further phases.", null, LogLevel.Error);
                Log($"[PHASE 1] Init Phase FAILED with return code: {initResult}", LogLevel.Error);
                Log("Discontinuing further phases due to Init failure", LogLevel.Error);
                return EvvaDorTaskState.Failed;
            }
            Log($"[PHASE 1] Init Phase completed successfully (return code: {initResult})", LogLevel.Information);

            // Execute environment phase 
            Log("[PHASE 2] Environment Phase - Starting evvador-cli env", LogLevel.Information);
            var envResult = await ExecuteEnvPhase();
            if (envResult != 0)
            {
                LoggingUtils.Log(robotPath + "\\EvvaDor_RobotRunnerLog.txt",
                    "Environment phase failed. Discontinuing further phases.", null, LogLevel.Error);
                Log($"[PHASE 2] Environment Phase FAILED with return code: {envResult}", LogLevel.Error);
                Log("Discontinuing further phases due to Environment failure", LogLevel.Error);
                return EvvaDorTaskState.Failed;
            }
            Log($"[PHASE 2] Environment Phase completed successfully (return code: {envResult})", LogLevel.Information);

            // Execute run phase uses the environment that is warmed before;
            Log("[PHASE 3] Run Phase - Starting evvador-cli run (robot execution)", LogLevel.Information);
            var runResult = await ExecuteRunPhase();
            if (runResult != 0)
            {
                LoggingUtils.Log(robotPath + "\\EvvaDor_RobotRunnerLog.txt",
                    "Run phase failed.", null, LogLevel.Error);
                Log($"[PHASE 3] Run Phase FAILED with return code: {runResult}", LogLevel.Error);
                return EvvaDorTaskState.Failed;
            }
            Log($"[PHASE 3] Run Phase completed successfully (return code: {runResult})", LogLevel.Information);

            return EvvaDorTaskState.Completed;
        }

        // The `??=` fills in a status missing from an older or freshly created status file. A
        // phase already Completed or Failed returns its stored code without rerunning. A saved
        // Failed with code 3 therefore yields 3 again, and the task fails again on a relaunch.
        async Task<int> ExecuteInitPhase()
        {
            var returnCode = 0;

            // Check if init phase hasn't been executed yet or is in progress
            processProgress.EvvaDorInitStatus ??= new EvvaDorTaskStatus();
            if (processProgress.EvvaDorInitStatus.State is EvvaDorTaskState.Completed or EvvaDorTaskState.Failed)
            {
                Log($"[PHASE 1] Init Phase already executed with state: {processProgress.EvvaDorInitStatus.State}", LogLevel.Information);
                return processProgress.EvvaDorInitStatus.ReturnCode;
            }

            // Only None actually runs the CLI. The phase is marked Started and saved
            // before the CLI starts, so a crash mid-phase leaves that state behind in the status
            // file.
            if (processProgress.EvvaDorInitStatus.State == EvvaDorTaskState.None)
            {
                Log("[PHASE 1] Executing: evvador-cli.exe init", LogLevel.Information);
                await MarkStageAsync(ProcessStage.PreparingRuntime, "evvador-cli init (Python runtime)");

                // Update status to in progress and log
                UpdateEvvaDorTaskStatus(
                    processProgress.EvvaDorInitStatus,
                    EvvaDorTaskState.Started, 0);

                // The timeout is set on each phase from the platform value for its stage, so a
                // limit set for one phase does not carry into the next.
                returnCode = evvaDorCliManager.WithTimeoutSeconds(FallbackSecondsFor(ProcessStage.PreparingRuntime))
                               .WithInit()
                               .RunEvvaDorInCMD(robotPath + "\\EvvaDor_InitLog.txt");

                LoggingUtils.Log(robotPath + "\\EvvaDor_RobotRunnerLog.txt", $"evvador-cli.exe init finished with return code: {returnCode}.");
                Log($"[PHASE 1] evvador-cli.exe init finished with return code: {returnCode}", LogLevel.Information);

                // Update status based on result and log
                if (returnCode != 0)
                {
                    // A failure is stored twice: on the phase, with the CLI's return code, and on
                    // the overall status, with 0. The overall Failed state is not one the guards
                    // stop on, so a relaunch proceeds and returns the stored phase code.
                    UpdateEvvaDorTaskStatus(
                        processProgress.EvvaDorInitStatus,
                        EvvaDorTaskState.Failed, returnCode);
                    UpdateEvvaDorTaskStatus(
                        processProgress.OverallStatus,
                        EvvaDorTaskState.Failed, 0);
                    Log("[PHASE 1] Init status updated to: Failed", LogLevel.Error);
                }
                else
                {
                    UpdateEvvaDorTaskStatus(processProgress.EvvaDorInitStatus, EvvaDorTaskState.Completed, 0);
                    Log("[PHASE 1] Init status updated to: Completed", LogLevel.Information);
                }
            }

            return returnCode;
        }

        // The file holds two lines, the environment prefix and the cache key. It is written by the
        // env phase and read by the run phase, and because it lives in the robot folder it
        // survives a relaunch.
        string EnvPrefixPath()
        {
            return Path.Combine(robotPath, "env_prefix.txt");
        }

        async Task<int> ExecuteEnvPhase()
        {
            var returnCode = 0;

            // Check if env phase hasn't been executed yet or is in progress
            processProgress.EvvaDorEnvStatus ??= new EvvaDorTaskStatus();
            if (processProgress.EvvaDorEnvStatus.State is EvvaDorTaskState.Completed or EvvaDorTaskState.Failed)
            {
                Log($"[PHASE 2] Environment Phase already executed with state: {processProgress.EvvaDorEnvStatus.State}", LogLevel.Information);
                return processProgress.EvvaDorEnvStatus.ReturnCode;
            }

            if (processProgress.EvvaDorEnvStatus.State == EvvaDorTaskState.None)
            {
                // The two manifest files are only checked for existence and logged here. The env
                // step below works from the robot directory as a whole.
                var evvadorYamlPath = Path.Combine(robotPath, EnvironmentSpec.ManifestFileName);
                var condaYamlPath = Path.Combine(robotPath, EnvironmentSpec.LegacyCondaFileName);

                Log("[PHASE 2] Robot directory: " + robotPath, LogLevel.Information);
                Log($"[PHASE 2] Checking if evvador.yaml exists: {File.Exists(evvadorYamlPath)}", LogLevel.Information);
                Log($"[PHASE 2] Checking if conda.yaml exists: {File.Exists(condaYamlPath)}", LogLevel.Information);
                Log("[PHASE 2] Executing: evvador-cli.exe env --path " + robotPath, LogLevel.Information);
                Log("[PHASE 2] NOTE: This may take several minutes to download and install packages...", LogLevel.Information);
                Log("[PHASE 2] Real-time progress will be logged to: EvvaDor_EnvLog.txt", LogLevel.Information);
                await MarkStageAsync(ProcessStage.EnvSetup, "evvador-cli env (installing robot dependencies)");

                // Update status to in progress and log
                UpdateEvvaDorTaskStatus(
                    processProgress.EvvaDorEnvStatus,
                    EvvaDorTaskState.Started, 0);

                var envStartTime = DateTime.Now;
                Log($"[PHASE 2] Environment setup started at: {envStartTime:HH:mm:ss}", LogLevel.Information);

                // The timeout is set on the manager before the manager is handed to cache.Prepare,
                // so it is already configured whichever path runs the environment setup.
                evvaDorCliManager.WithTimeoutSeconds(FallbackSecondsFor(ProcessStage.EnvSetup));

                // Try the environment cache first when it is enabled
                EnvironmentCacheResult? cacheResult = null;
                if (EnvironmentCache.IsEnabled())
                {
                    try
                    {
                        var cache = new EnvironmentCache(EnvironmentCache.DefaultRoot());
                        Log("[PHASE 2] Environment cache: " + cache.Root, LogLevel.Information);
                        // Shared mode needs both the cache preference and a CLI whose run command
                        // accepts --env-prefix. Otherwise the cache works in clone mode.
                        bool shared = EnvironmentCache.PrefersShared() && evvaDorCliManager.SupportsRunOption("--env-prefix");
                        Log("[PHASE 2] Environment cache mode: " + (shared ? "shared (evvador-cli run --env-prefix)" : "clone"), LogLevel.Information);
                        cacheResult = cache.Prepare(robotPath, evvaDorCliManager, robotPath + "\\EvvaDor_EnvLog.txt", shared, null);
                        // The prefix file is written only when Prepare returns a prefix. Without
                        // the file, the run phase passes an empty prefix and checks nothing after
                        // the run.
                        if (cacheResult.EnvironmentPrefix != null)
                        {
                            File.WriteAllLines(EnvPrefixPath(), new[] { cacheResult.EnvironmentPrefix, cacheResult.Key });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the cache becomes a NotUsed result, so the switch
                        // below falls back to a plain CLI env run instead of failing the phase.
                        cacheResult = EnvironmentCacheResult.NotUsed("unexpected error: " + ex.Message);
                    }
                    Log($"[PHASE 2] Environment cache: {cacheResult.Outcome} ({cacheResult.Reason}{(cacheResult.Key != null ? ", key " + cacheResult.Key : "")})",
                        cacheResult.Outcome == EnvironmentCacheOutcome.Failed ? LogLevel.Error : LogLevel.Information);
                }

                // Used counts as success without running the CLI, and Failed passes on the cache's
                // own return code. NotUsed, or null when the cache is disabled, runs the CLI env
                // against the robot directory.
                returnCode = cacheResult?.Outcome switch
                {
                    EnvironmentCacheOutcome.Used => 0,
                    EnvironmentCacheOutcome.Failed => cacheResult!.ReturnCode,
                    _ => evvaDorCliManager.WithEnvFromDirectory(robotPath)
                               .RunEvvaDorInCMD(robotPath + "\\EvvaDor_EnvLog.txt")
                };

                var envEndTime = DateTime.Now;
                // The duration is logged in two forms. A 150-second setup prints "2.50 minutes
                // (150 seconds)".
                TimeSpan envDuration = envEndTime - envStartTime;

                LoggingUtils.Log(robotPath + "\\EvvaDor_RobotRunnerLog.txt", $"evvador-cli.exe env finished with return code: {returnCode}.");
                Log($"[PHASE 2] evvador-cli.exe env finished with return code: {returnCode}", LogLevel.Information);
                Log($"[PHASE 2] Environment setup ended at: {envEndTime:HH:mm:ss}", LogLevel.Information);
                Log($"[PHASE 2] Total duration: {envDuration.TotalMinutes:F2} minutes ({envDuration.TotalSeconds:F0} seconds)", LogLevel.Information);

                // Update status based on result and log
                if (returnCode != 0)
                {
                    UpdateEvvaDorTaskStatus(
                        processProgress.EvvaDorEnvStatus,
                        EvvaDorTaskState.Failed, returnCode);
                    UpdateEvvaDorTaskStatus(
                        processProgress.OverallStatus,
                        EvvaDorTaskState.Failed, 0);
                    Log("[PHASE 2] Environment status updated to: Failed", LogLevel.Error);
                    Log("[PHASE 2] Check EvvaDor_EnvLog.txt for detailed error information", LogLevel.Error);
                }
                else
                {
                    UpdateEvvaDorTaskStatus(processProgress.EvvaDorEnvStatus, EvvaDorTaskState.Completed, 0);
                    Log("[PHASE 2] Environment status updated to: Completed", LogLevel.Information);
                }
            }

            return returnCode;
        }

        async Task<int> ExecuteRunPhase()
        {
            var returnCode = 0;

            // Check if run phase hasn't been executed yet or is in progress
            processProgress.EvvaDorRunStatus ??= new EvvaDorTaskStatus();
            if (processProgress.EvvaDorRunStatus.State is EvvaDorTaskState.Completed or EvvaDorTaskState.Failed)
            {
                Log($"[PHASE 3] Run Phase already executed with state: {processProgress.EvvaDorRunStatus.State}", LogLevel.Information);
                return processProgress.EvvaDorRunStatus.ReturnCode;
            }

            if (processProgress.EvvaDorRunStatus.State == EvvaDorTaskState.None)
            {
                Log($"[PHASE 3] Executing: evvador-cli.exe run --path {robotPath} --process-id {processId}", LogLevel.Information);
                Log("[PHASE 3] This will execute the robot code downloaded from object storage", LogLevel.Information);

                // The stage is marked before recording starts, so the broker sees RobotRunning
                // even if the recorder fails to start.
                await MarkStageAsync(ProcessStage.RobotRunning, "evvador-cli run");

                // Start returns a message string. It is logged unless the task object explicitly
                // sets RecordSession to false: a missing task object, credentials or flag still
                // logs it.
                string? recordingWarning = ScreenRecording.Start(robotPath);
                if (taskObjectForStatus?.Credentials?.Rdp?.RecordSession != false) Log($"[PHASE 3] Screen recording: {recordingWarning}", LogLevel.Information);

                UpdateEvvaDorTaskStatus(processProgress.EvvaDorRunStatus, EvvaDorTaskState.Started, 0);
                // A cached environment prepared in the Env phase is shared with the run
                var sharedEnv = File.Exists(EnvPrefixPath()) ? File.ReadAllLines(EnvPrefixPath()) : Array.Empty<string>();
                // Only the first line, trimmed, is the prefix. A missing file gives an empty
                // array, an empty prefix and no extra environment variables.
                var envPrefix = sharedEnv.Length > 0 ? sharedEnv[0].Trim() : string.Empty;
                if (envPrefix.Length > 0)
                {
                    Log($"[PHASE 3] Shared environment from cache: {envPrefix}", LogLevel.Information);
                    // These variables are set only for a shared environment. They are applied to
                    // the manager's next CLI launch and stay on the manager afterwards.
                    evvaDorCliManager.ExtraEnvironment["PIP_REQUIRE_VIRTUALENV"] = "true";
                    evvaDorCliManager.ExtraEnvironment["PYTHONDONTWRITEBYTECODE"] = "1";
                }
                returnCode = evvaDorCliManager.WithTimeoutSeconds(FallbackSecondsFor(ProcessStage.RobotRunning))
                                             .WithRun(robotPath, processId, envPrefix)
                                             .RunEvvaDorInCMD(robotPath + "\\EvvaDor_RunLog.txt");

                // The cache root is derived from the prefix. "X:\cache\env1\" is trimmed to
                // "X:\cache\env1", and its parent "X:\cache" becomes the root. The second line is
                // the key checked against the environment after the run.
                if (sharedEnv.Length > 1)
                {
                    try
                    {
                        string? change = new EnvironmentCache(Path.GetDirectoryName(envPrefix.TrimEnd('\\'))).CheckUnchangedAfterRun(sharedEnv[1].Trim(), robotPath + "\\EvvaDor_RunLog.txt");
                        if (change != null) Log($"[PHASE 3] WARNING: the robot changed the shared environment ({change}); the cache entry was withdrawn", LogLevel.Warning);
                    }
                    catch (Exception ex) { Log($"[PHASE 3] Could not check the shared environment after the run: {ex.Message}", LogLevel.Warning); }
                }

                LoggingUtils.Log(robotPath + "\\EvvaDor_RobotRunnerLog.txt", $"evvador-cli.exe run finished with return code: {returnCode}.");
                Log($"[PHASE 3] evvador-cli.exe run finished with return code: {returnCode}", LogLevel.Information);

                // Update status based on result and log
                if (returnCode != 0)
                {
                    UpdateEvvaDorTaskStatus(
                        processProgress.EvvaDorRunStatus,
                        EvvaDorTaskState.Failed, returnCode);
                    UpdateEvvaDorTaskStatus(
                        processProgress.OverallStatus,
                        EvvaDorTaskState.Failed, 0);
                    Log("[PHASE 3] Run status updated to: Failed", LogLevel.Error);
                }
                else
                {
                    UpdateEvvaDorTaskStatus(
                        processProgress.EvvaDorRunStatus,
                        EvvaDorTaskState.Completed, 0);
                    Log("[PHASE 3] Run status updated to: Completed", LogLevel.Information);
                }
            }

            return returnCode;
        }

        // ProcessEndTime is set in Unix milliseconds whatever the outcome. A Completed state
        // returns Success with no stage or description, even when a description was passed.
        void DecorateTaskObjectResult(TaskObjectResult taskObjectResult, EvvaDorTaskState finalState, string? description)
        {
            taskObjectResult.ProcessEndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            if (finalState == EvvaDorTaskState.Completed)
            {
                taskObjectResult.Status = TaskObjectStatus.Success;
                return;
            }

            // A return code of -1001 means the CLI timed out - report which stage ran out and why
            int?[] codes = { processProgress.EvvaDorInitStatus?.ReturnCode, processProgress.EvvaDorEnvStatus?.ReturnCode, processProgress.EvvaDorRunStatus?.ReturnCode };
            // Precedence is timeout (-1001), then start failure (-1002), then an explicit
            // description, then Failed. A timeout code in any phase wins even when
            // a description was passed, and the description then only replaces the generated
            // timeout text.
            if (Array.Exists(codes, code => code == ProcessManager.TimeoutExitCode))
            {
                // Example: init returned 0 and env returned the timeout code. The result is
                // Timeout with stage EnvSetup, and the generated text unless a description was
                // given.
                var timedOutStage = FirstTimedOutStage();
                taskObjectResult.Status = TaskObjectStatus.Timeout;
                taskObjectResult.Stage = timedOutStage;
                taskObjectResult.Description = description ?? TimeoutDescription(timedOutStage);
                return;
            }
            if (Array.Exists(codes, code => code == ProcessManager.ExecutableMissingExitCode))
            {
                taskObjectResult.Status = TaskObjectStatus.Failed;
                taskObjectResult.Description = description ?? "evvador-cli.exe could not be started";
                return;
            }
            if (description != null)
            {
                taskObjectResult.Status = TaskObjectStatus.Failed;
                taskObjectResult.Description = description;
                return;
            }
            taskObjectResult.Status = TaskObjectStatus.Failed;
        }

        // The phases are checked in run order. Because a failed phase stops the later ones,
        // normally at most one phase holds the timeout code. Null means none did.
        ProcessStage? FirstTimedOutStage()
        {
            if (processProgress.EvvaDorInitStatus?.ReturnCode == ProcessManager.TimeoutExitCode) return ProcessStage.PreparingRuntime;
            if (processProgress.EvvaDorEnvStatus?.ReturnCode == ProcessManager.TimeoutExitCode) return ProcessStage.EnvSetup;
            if (processProgress.EvvaDorRunStatus?.ReturnCode == ProcessManager.TimeoutExitCode) return ProcessStage.RobotRunning;
            return null;
        }

        // A platform override takes precedence over the local setting in the wording. With an
        // override of 600 for RobotRunning the text reads "stage <wire name> exceeded the 600s limit
        // set by the platform and was killed". Without one it quotes EvvaDorCliTimeoutMinutes
        // from the installation settings.
        string TimeoutDescription(ProcessStage? stage)
        {
            // A null stage can only arise if the timeout code appears nowhere, which the caller's
            // check excludes. The generic text covers it all the same.
            if (stage == null) return "evvador-cli exceeded its time limit and was killed";
            var platformSeconds = FallbackSecondsFor(stage.Value);
            string name = ProcessStageConverter.ToWireName(stage.Value);
            return platformSeconds != null
                ? $"stage {name} exceeded the {platformSeconds.Value}s limit set by the platform and was killed"
                : $"stage {name} exceeded the local {installationSettings.EvvaDorCliTimeoutMinutes} minute limit and was killed";
        }

        // The task object is read again from taskObject.json rather than reusing
        // taskObjectForStatus, so a missing file throws here. The catch below logs the error and
        // the runner goes on to logoff.
        async Task UploadArtifacts()
        {
            try
            {
                Log("[CLEANUP] Loading task object for artifact upload", LogLevel.Information);
                var taskObjectJson = File.ReadAllText(Path.Combine(robotPath, "taskObject.json"));
                var taskObject = Utils.ReadFromJson<TaskObject>(taskObjectJson);

                // taskStartedAt and the execution log path go with the upload, and the callback
                // routes upload messages into logs.txt.
                bool uploaded = await RunArtifacts.UploadAsync(robotPath, processId, taskObject, taskStartedAt, executionLogFile,
                    (message, level) => Log(message, level));
                // Remove the run files only after the upload succeeded
                if (uploaded && installationSettings.DeleteRunFilesAfterUpload)
                {
                    // Run files are deleted only after a reported successful upload and only when
                    // the installation setting allows it.
                    RunArtifacts.DeleteUploadedRunFiles(robotPath, (message, level) => Log(message, level));
                }

                // Delete temporary task object
                if (File.Exists(tempTaskObjectPath))
                {
                    Log("[CLEANUP] Deleting temporary task object: " + tempTaskObjectPath, LogLevel.Information);
                    File.Delete(tempTaskObjectPath);
                }
            }
            catch (Exception ex)
            {
                // Normally completes execution
                LoggingUtils.Log(robotPath + "\\EvvaDor_RobotRunnerLog.txt", ex.ToString(), null, LogLevel.Error);
                Log("[CLEANUP] ERROR during cleanup and upload: " + ex.Message, LogLevel.Error);
                Log("[CLEANUP] Stack trace: " + ex.StackTrace, LogLevel.Error);

                Console.WriteLine(ex);
            }
        }

        // Changes the given phase or overall status, which must be an object inside the current
        // processProgress, and then saves all of processProgress. Each call rewrites the whole
        // status file, so phase and overall states on disk stay consistent.
        void UpdateEvvaDorTaskStatus(EvvaDorTaskStatus evvaDorTaskStatus, EvvaDorTaskState evvaDorTaskState,
            int returnCode = 0)
        {
            evvaDorTaskStatus.State = evvaDorTaskState;
            evvaDorTaskStatus.ReturnCode = returnCode;
            // Save to JSON immediately after each status update
            Utils.SaveToJson(processProgress, statusFile);
        }

        // Reassigns the captured processProgress variable, so every local function afterwards
        // works on the loaded object. A load failure is only logged, and the run continues with
        // the fresh progress object, whose overall state passes both guards.
        void LoadInitialProcessProgressOrCreateNew()
        {
            try
            {
                LoggingUtils.Log(robotPath + "\\EvvaDor_RobotRunnerLog.txt",
                    "Checking if file " + statusFile + " exists.");
                if (!File.Exists(statusFile))
                {
                    LoggingUtils.Log(robotPath + "\\EvvaDor_RobotRunnerLog.txt",
                        "File " + statusFile + " does not exist. Creating new one.");
                    Utils.SaveToJson(processProgress, statusFile);
                }
                else
                {
                    LoggingUtils.Log(robotPath + "\\EvvaDor_RobotRunnerLog.txt",
                        "File " + statusFile + " exists.");
                    processProgress = Utils.LoadFromJson<ProcessProgress>(statusFile);
                }
            }
            catch (Exception ex)
            {
                LoggingUtils.Log(robotPath + "\\EvvaDor_RobotRunnerLog.txt", ex.ToString(), null, LogLevel.Error);
            }
        }

        // Writes to logs.txt in the robot folder at Information level unless another level is
        // given. This is the execution log that is handed to the artifact upload.
        void Log(string message, LogLevel logLevel = LogLevel.Information)
        {
            LoggingUtils.Log(executionLogFile, message, null, logLevel);
        }

    }
}
