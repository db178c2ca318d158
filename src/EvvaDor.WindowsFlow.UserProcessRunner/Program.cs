/*
 * Launches the screen recorder and robot runner executables for one robot run, passing along the
 * robot folder, process id, screen size and login read from the command line. The arguments are
 * checked in a fixed order. A start banner then goes to an emergency log and to a second log file,
 * both in the robot folder, and a fixed crash log path is used only when writing to the robot
 * folder fails. The screen recorder is started before the robot runner, so a recorder failure
 * stops the run before the runner is launched. Every failure after validation is logged and
 * rethrown, so the process ends with an unhandled exception rather than a normal exit.
 */
using System.Diagnostics;
using EvvaDor.WindowsFlow.ClassLibrary;
using EvvaDor.WindowsFlow.ClassLibrary.Processes;
using Microsoft.Extensions.Logging;

internal class Program
{
    private static void Main(string[] args)
    {
        // GetCommandLineArgs puts the executable path at index 0, so the user arguments start at
        // index 1 and are read by position from there.
        var cmdArgs = Environment.GetCommandLineArgs();

        // Validate args BEFORE trying to use logging
        if (cmdArgs.Length <= 1) 
            throw new ArgumentException("RobotPath missing");
        string robotPath = cmdArgs[1];

        // Each check tests the length before reading, so the first absent argument is the one
        // reported; with three user arguments the length is 4, height passes and "Width missing"
        // is thrown.
        if (cmdArgs.Length <= 2) 
            throw new ArgumentException("ProcessId missing");
        string processId = cmdArgs[2];

        if (cmdArgs.Length <= 3) 
            throw new ArgumentException("Height missing");
        // Height and width stay strings and are never parsed, so non-numeric values pass through
        // unchanged to the screen recorder.
        string height = cmdArgs[3];

        if (cmdArgs.Length <= 4) 
            throw new ArgumentException("Width missing");
        string width = cmdArgs[4];

        if (cmdArgs.Length <= 5) 
            throw new ArgumentException("Login missing");
        string login = cmdArgs[5];

        // Use a fallback log path in case Robot folder doesn't exist yet
        string crashLog = @"C:\EvvaDorWindowsflowData\UserProcessRunner_CRASH.txt";
        
        // Emergency log inside the robot folder
        string emergencyLog = Path.Combine(robotPath, "UserProcessRunner_Emergency.txt");
        
        try
        {
            // Initialize emergency logging FIRST
            ExecutionLog.AppendAndMirror(emergencyLog, $"\n========== USER PROCESS RUNNER STARTED ==========\n");
            ExecutionLog.AppendAndMirror(emergencyLog, $"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n");
            ExecutionLog.AppendAndMirror(emergencyLog, $"Current User: {Environment.UserName}\n");
            ExecutionLog.AppendAndMirror(emergencyLog, $"Arguments Count: {cmdArgs.Length}\n");
            ExecutionLog.AppendAndMirror(emergencyLog, $"RobotPath (arg1): {robotPath}\n");
        }
        catch (Exception initEx)
        {
            // Failures writing the crash log are swallowed so that the original initialization
            // exception, not a logging error, is the one rethrown.
            try
            {
                ExecutionLog.AppendAndMirror(crashLog, $"INIT FAILED: {initEx.Message}\n");
                ExecutionLog.AppendAndMirror(crashLog, $"RobotPath was: {robotPath}\n");
            }
            catch { }
            throw; // CRITICAL: rethrow so process exits with error
        }

        // This second log in the same folder is written through LoggingUtils without explicit
        // newlines, while every ExecutionLog call adds its own "\n".
        string robotLogPath = Path.Combine(robotPath, "EvvaDor_UserProcessRunnerLog.txt");
        
        try
        {
            ExecutionLog.AppendAndMirror(emergencyLog, $"ProcessId (arg2): {processId}\n");
            // The values arrive as height then width but are logged as width x height, so the
            // arguments "1080 1920" appear here as "1920x1080".
            ExecutionLog.AppendAndMirror(emergencyLog, $"Resolution (arg3x4): {width}x{height}\n");
            ExecutionLog.AppendAndMirror(emergencyLog, $"Login (arg5): {login}\n");
            ExecutionLog.AppendAndMirror(emergencyLog, $"Current Directory: {Environment.CurrentDirectory}\n");
            ExecutionLog.AppendAndMirror(emergencyLog, $"AppContext.BaseDirectory: {AppContext.BaseDirectory}\n");
            ExecutionLog.AppendAndMirror(emergencyLog, $"Creating robot log file...\n");
            
            // Initialize robot logging with unified file
            LoggingUtils.Log(robotLogPath, "========== USER PROCESS RUNNER STARTED ==========");
            LoggingUtils.Log(robotLogPath, $"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            LoggingUtils.Log(robotLogPath, $"ProcessId: {processId}");
            LoggingUtils.Log(robotLogPath, $"Resolution: {width}x{height}");
            LoggingUtils.Log(robotLogPath, $"Login: {login}");
            LoggingUtils.Log(robotLogPath, $"Robot Path: {robotPath}");
            LoggingUtils.Log(robotLogPath, $"Arguments received: {cmdArgs.Length}");
            
            ExecutionLog.AppendAndMirror(emergencyLog, $"Robot log file created successfully!\n");

            // One ProcessManager instance starts both child processes.
            ProcessManager processManager = new ProcessManager();

            // ---- ScreenRecorder ----
            try
            {
                LoggingUtils.Log(robotLogPath, "[SCREEN RECORDER] Starting ScreenRecorder...");
                
                // Resolving from AppContext.BaseDirectory finds the executable beside this runner
                // whatever the current directory is; both directories are logged above for
                // comparison.
                string screenRecorderPath = Path.Combine(AppContext.BaseDirectory, "EvvaDor.WindowsFlow.ScreenRecorder.exe");
                // The robot path, process id and login are quoted because they may contain spaces.
                // Height comes before width here, matching the order received.
                string screenArgs = $"\"{robotPath}\" \"{processId}\" {height} {width} \"{login}\"";

                LoggingUtils.Log(robotLogPath, $"[SCREEN RECORDER] Path: {screenRecorderPath}");
                LoggingUtils.Log(robotLogPath, $"[SCREEN RECORDER] Args: {screenArgs}");

                Process screenProc = processManager.StartCommandWindow(screenRecorderPath, screenArgs, true);
                LoggingUtils.Log(robotLogPath, $"[SCREEN RECORDER] Started with PID: {screenProc.Id}");
                ExecutionLog.AppendAndMirror(emergencyLog, $"ScreenRecorder started with PID: {screenProc.Id}\n");
            }
            catch (Exception ex)
            {
                LoggingUtils.Log(robotLogPath, $"[SCREEN RECORDER] ERROR: {ex.Message}", null, LogLevel.Error);
                LoggingUtils.Log(robotLogPath, $"[SCREEN RECORDER] Stack trace: {ex.StackTrace}", null, LogLevel.Error);
                ExecutionLog.AppendAndMirror(emergencyLog, $"ERROR starting ScreenRecorder: {ex.Message}\n");
                // The wrapper adds the argument count and process id, and the outer catch also
                // logs its inner exception, so the recorder's own message and stack still reach
                // the emergency log; RobotRunner is never started on this path.
                throw new Exception($"args.Length:{cmdArgs.Length} ,ProcessId: {processId}",ex);
            }

            // ---- RobotRunner ----
            LoggingUtils.Log(robotLogPath, "[ROBOT RUNNER] Starting RobotRunner...");
            
            string robotRunnerPath = Path.Combine(AppContext.BaseDirectory, "EvvaDor.WindowsFlow.RobotRunner.exe");
            // The robot runner gets no resolution, only the three quoted values.
            string runnerArgs = $"\"{robotPath}\" \"{processId}\" \"{login}\"";

            LoggingUtils.Log(robotLogPath, $"[ROBOT RUNNER] Path: {robotRunnerPath}");
            LoggingUtils.Log(robotLogPath, $"[ROBOT RUNNER] Args: {runnerArgs}");

            try
            {
                Process robotProc = processManager.StartCommandWindow(robotRunnerPath, runnerArgs, true);
                LoggingUtils.Log(robotLogPath, $"[ROBOT RUNNER] Started with PID: {robotProc.Id}");
                LoggingUtils.Log(robotLogPath, $"[ROBOT RUNNER] RobotRunner is now executing. Check logs.txt for robot execution details.");
                ExecutionLog.AppendAndMirror(emergencyLog, $"RobotRunner started with PID: {robotProc.Id}\n");
            }
            catch (Exception ex)
            {
                LoggingUtils.Log(robotLogPath, $"[ROBOT RUNNER] ERROR: {ex.Message}", null, LogLevel.Error);
                LoggingUtils.Log(robotLogPath, $"[ROBOT RUNNER] Stack trace: {ex.StackTrace}", null, LogLevel.Error);
                ExecutionLog.AppendAndMirror(emergencyLog, $"ERROR starting RobotRunner: {ex.Message}\n");
                // Unlike the recorder failure, this rethrows unchanged, so the outer catch reports
                // the original exception type.
                throw;
            }

            // Reaching this banner means only that both start calls returned a process.
            LoggingUtils.Log(robotLogPath, "========== USER PROCESS RUNNER FINISHED ==========");
            ExecutionLog.AppendAndMirror(emergencyLog, $"========== SUCCESS ==========\n");
        }
        catch (Exception ex)
        {
            // If the emergency log in the robot folder cannot be written, the catch below falls
            // back to the fixed crash log path.
            try
            {
                ExecutionLog.AppendAndMirror(emergencyLog, $"\n========== FATAL ERROR ==========\n");
                ExecutionLog.AppendAndMirror(emergencyLog, $"Exception Type: {ex.GetType().Name}\n");
                ExecutionLog.AppendAndMirror(emergencyLog, $"Exception Message: {ex.Message}\n");
                ExecutionLog.AppendAndMirror(emergencyLog, $"Stack Trace: {ex.StackTrace}\n");
                if (ex.InnerException != null)
                {
                    ExecutionLog.AppendAndMirror(emergencyLog, $"Inner Exception: {ex.InnerException.Message}\n");
                    ExecutionLog.AppendAndMirror(emergencyLog, $"Inner Stack: {ex.InnerException.StackTrace}\n");
                }
                ExecutionLog.AppendAndMirror(emergencyLog, $"=================================\n");
            }
            catch
            {
                // If all else fails, at least write to crash log
                try
                {
                    ExecutionLog.AppendAndMirror(crashLog, $"FATAL ERROR (couldn't write to robot folder): {ex.Message}\n");
                }
                catch { }
            }
            // The bare rethrow keeps the original stack trace, and the unhandled exception ends
            // the process with a non-zero exit code.
            throw;
        }
    }
}
