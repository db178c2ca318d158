using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace EvvaDor.WindowsFlow.ClassLibrary.Processes;

/// <summary>
/// Starts child processes in several styles; only StartProcess redirects and logs output, enforces
/// a timeout and bounds the wait for leftover children holding the output streams.
/// </summary>
public class ProcessManager
{
    /// <summary>
    ///     How long to wait for the output streams to close once the process has exited. A child that
    ///     inherited the process's stdout handle (a long-lived daemon, a browser driver) keeps the stream
    ///     open after the process exits, so waiting for EOF could block forever.
    /// </summary>
    public static readonly TimeSpan OutputDrainTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    ///     Exit code reported when the process exceeds its configured timeout and is killed.
    /// </summary>
    public const int TimeoutExitCode = -1001;

    /// <summary>
    ///     Exit code reported when the executable does not exist at the expected location - usually an
    ///     install problem on the Agent.
    /// </summary>
    public const int ExecutableMissingExitCode = -1002;

    #region Methods

    /// <summary>
    ///     Method <c>CreateProcessAndWaitForExit</c> starts a process with given command and waits
    ///     for the process to complete, and then retrieves the exit code of the completed process.
    /// </summary>
    /// <param name="command"> Windows/CMD command to execute</param>
    /// <param name="arguments"> Command-line arguments</param>
    /// <returns> Exit code of the completed process</returns>
    public int CreateProcessAndWaitForExit(string command, string arguments = "")
    {
        // Input is redirected but never written or closed here, and output is not redirected, so
        // the child writes to the inherited console and the call blocks until it exits, with no
        // timeout.
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = command,
                Arguments = arguments,
                RedirectStandardInput = true,
                RedirectStandardError = false,
                UseShellExecute = false,
                RedirectStandardOutput = false,
                CreateNoWindow = false,
                WindowStyle = ProcessWindowStyle.Normal
            }
        };
        process.Start();
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Copies machine and user variables from the registry into this process only, so tools
    /// installed after start become visible. User values are applied after machine values and win
    /// on name clashes; empty values are skipped, never cleared.
    /// </summary>
    public void RefreshEnvironmentVariables()
    {
        Console.WriteLine("Refreshing environment variables...");
        using (var key =
               Registry.LocalMachine.OpenSubKey(
                   @"System\CurrentControlSet\Control\Session Manager\Environment"))
        {
            if (key != null)
                foreach (var name in key.GetValueNames())
                {
                    // REG_EXPAND_SZ values come back expanded by the registry API, so the stored
                    // text is already usable as is.
                    var value = key.GetValue(name)?.ToString();
                    if (!string.IsNullOrEmpty(value))
                        Environment.SetEnvironmentVariable(name, value);
                }
        }

        using (var key = Registry.CurrentUser.OpenSubKey("Environment"))
        {
            if (key != null)
                foreach (var name in key.GetValueNames())
                {
                    var value = key.GetValue(name)?.ToString();
                    if (!string.IsNullOrEmpty(value))
                        Environment.SetEnvironmentVariable(name, value);
                }
        }

        // Path is rebuilt as machine then user, because the loops above left only the user value
        // in place (user overwrote machine). Example: "C:\A" and "C:\B" give "C:\A;C:\B"; a
        // missing part leaves a leading or trailing ';'.
        var machinePath = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine);
        var userPath = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User);
        var combinedPath = machinePath + ";" + userPath;
        Environment.SetEnvironmentVariable("Path", combinedPath);

        Console.WriteLine("Environment variables refreshed.");
    }

    /// <summary>
    ///     Starts a robot/tool executable, streams its output, enforces an optional timeout and logs
    ///     full diagnostics. Never loses output and never raises for a failed run - the outcome is the
    ///     returned exit code.
    /// </summary>
    /// <param name="processPath">Executable to run (logged before start).</param>
    /// <param name="arguments">Command line; logged verbatim.</param>
    /// <param name="outputFilePath">Log file receiving the full diagnostics and captured output.</param>
    /// <param name="workingDirectory">
    ///     Working directory for the process. When empty the process INHERITS the parent's
    ///     <see cref="Environment.CurrentDirectory" /> rather than forcing the process folder - several
    ///     symbtest entry points insist on being started from their own folder (the workspace service
    ///     locates its environment by its cwd and refuses to run elsewhere, which surfaces as ec=1 with
    ///     no output), so the caller must be able to say "where I was started from".
    /// </param>
    /// <param name="timeoutMinutes">Kill the process tree when exceeded. 0 waits forever.</param>
    /// <param name="pathPrefix">
    ///     Folders to put AHEAD of the inherited PATH for the child process only. symbtest assumes
    ///     its own tool folders take precedence - it even guards against being shadowed by an older
    ///     copy - but the Agent service starts with its own PATH, so the child must be given a PATH
    ///     that leads with them or it silently runs a different (or stale) build.
    /// </param>
    /// <param name="environmentOverrides">
    ///     Variables to set on this child only. Used to force UTF-8 output
    ///     (<c>PYTHONIOENCODING</c> / <c>PYTHONUTF8</c>): without it Python falls back to the Windows
    ///     code page (cp1250 on Central European installs) and every diacritic turns into <c>?</c>.
    /// </param>
    /// <returns>
    ///     The process exit code, or <see cref="TimeoutExitCode" /> when it was killed for running too
    ///     long, or <see cref="ExecutableMissingExitCode" /> when the executable was never found.
    /// </returns>
    public int StartProcess(string processPath, string arguments = "", string outputFilePath = "",
        string workingDirectory = "", int timeoutMinutes = 0, string pathPrefix = "",
        IReadOnlyDictionary<string, string>? environmentOverrides = null)
    {
        // Without an output file the output is read and dropped, nothing is logged, and the two
        // close events start already set so the drain wait below returns at once.
        var hasOutputFile = !string.IsNullOrEmpty(outputFilePath);

        // A missing executable must fail LOUD instead of leaving an empty log behind.
        if (!File.Exists(processPath))
        {
            if (hasOutputFile)
            {
                LoggingUtils.Log(outputFilePath, "========== PROCESS NOT STARTED ==========", null, LogLevel.Error);
                LoggingUtils.Log(outputFilePath, $"Executable does not exist: {processPath}", null, LogLevel.Error);
                LoggingUtils.Log(outputFilePath, "========================================", null, LogLevel.Error);
            }

            return ExecutableMissingExitCode;
        }

        var processStartInfo = new ProcessStartInfo
        {
            FileName = processPath,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true, // No new window will be created for the process
            RedirectStandardInput = true, // Redirect the process's standard input
            RedirectStandardOutput = true, // Redirect the process's standard output
            RedirectStandardError = true // Redirect the process's standard error
        };
        // Left unset when empty, so the child inherits the parent's current directory instead of
        // the executable's folder.
        if (!string.IsNullOrEmpty(workingDirectory)) processStartInfo.WorkingDirectory = workingDirectory;

        // Only the child's environment copy is changed; the parent's Path stays as it was.
        // Example: prefix "C:\tools" gives "C:\tools;<inherited Path>".
        if (!string.IsNullOrWhiteSpace(pathPrefix))
            processStartInfo.Environment["Path"] =
                pathPrefix + ";" + Environment.GetEnvironmentVariable("Path");

        if (environmentOverrides is not null)
        {
            // Overrides are applied after the Path prefix, so an override named Path replaces the
            // prefixed value.
            foreach (var pair in environmentOverrides)
                processStartInfo.Environment[pair.Key] = pair.Value;

            // When the child is told to write UTF-8, its output is decoded as BOM-less UTF-8 as well.
            if (environmentOverrides.TryGetValue("PYTHONIOENCODING", out var pythonIoEncoding) &&
                pythonIoEncoding.StartsWith("utf-8", StringComparison.OrdinalIgnoreCase))
            {
                processStartInfo.StandardOutputEncoding = new UTF8Encoding(false);
                processStartInfo.StandardErrorEncoding = new UTF8Encoding(false);
            }
        }

        // Set by the data handlers when their stream reaches EOF (null Data); they bound the drain
        // wait after the process exits.
        var stdoutClosed = new ManualResetEventSlim(!hasOutputFile);
        var stderrClosed = new ManualResetEventSlim(!hasOutputFile);
        using (var process = new Process())
        {
            process.StartInfo = processStartInfo;

            if (hasOutputFile)
            {
                LogProcessContext(outputFilePath, processPath, arguments, processStartInfo.WorkingDirectory,
                    timeoutMinutes, pathPrefix);

                process.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data is null)
                    {
                        // The stream is closed only once EVERY writer to it is gone - a task whose tool
                        // starts a long-lived child (a browser, a driver) keeps it open long after the
                        // task itself finished.
                        stdoutClosed.Set();
                        return;
                    }

                    // Empty lines are dropped so the log holds only lines with content.
                    if (e.Data.Length <= 0) return;
                    LoggingUtils.Log(outputFilePath, "[stdout] " + e.Data);
                    Console.WriteLine("[STDOUT] " + e.Data);
                };
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data is null)
                    {
                        stderrClosed.Set();
                        return;
                    }

                    if (e.Data.Length <= 0) return;
                    // Stderr carries warnings and progress too, so it is logged at Error level
                    // only when the line looks like a failure.
                    LoggingUtils.Log(outputFilePath, "[stderr] " + e.Data, null, LooksLikeError(e.Data) ? LogLevel.Error : LogLevel.Information);
                    Console.WriteLine("[STDERR] " + e.Data);
                };
            }

            // Local time is used only for the logged duration, so a clock change during the run
            // skews that figure.
            var startTime = DateTime.Now;
            process.Start();

            // Standard input is closed right away so a child waiting on it can never block the run.
            try
            {
                // Closing can throw if the child already exited and the pipe is broken; that is
                // harmless, so it is ignored.
                process.StandardInput.Close();
            }
            catch
            {
            }

            // Reading starts only after Start and after stdin is closed; calling
            // BeginOutputReadLine before Start throws. It starts with or without an output file,
            // so a child writing more than a pipe holds never blocks.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (hasOutputFile)
            {
                LoggingUtils.Log(outputFilePath, $"Started with PID: {process.Id}");
            }

            var timedOut = false;
            if (timeoutMinutes > 0)
            {
                var timeout = TimeSpan.FromMinutes(timeoutMinutes);
                // TotalMilliseconds is cast to int: over about 35791 minutes the value overflows
                // and WaitForExit throws.
                if (!process.WaitForExit((int)timeout.TotalMilliseconds))
                {
                    timedOut = true;
                    if (hasOutputFile)
                    {
                        LoggingUtils.Log(outputFilePath,
                            $"TIMEOUT: process did not finish within {timeoutMinutes} minute(s). Killing process tree (PID {process.Id}).",
                            null, LogLevel.Error);
                        LoggingUtils.Log(outputFilePath,
                            "HINT: a hang here usually means the tool is waiting on a network resource or on input that never arrives.",
                            null, LogLevel.Error);
                    }

                    try
                    {
                        // Kill(true) ends the whole tree so children the tool started do not
                        // outlive the timeout; an already exited process can make it throw.
                        process.Kill(true);
                    }
                    catch (Exception ex)
                    {
                        if (hasOutputFile)
                            LoggingUtils.Log(outputFilePath, "Failed to kill process: " + ex.Message, null, LogLevel.Error);
                    }
                }
            }

            // Wait WITHOUT a bound for the process itself: a running task can be long and legitimate,
            // and the timeout above is what enforces any wanted limit.
            while (!process.WaitForExit(60_000))
            {
            }

            // The stream drain is bounded: a detached child inheriting the stream can keep it open
            // forever, while the exit code is already known.
            var drainDeadline = DateTime.UtcNow + OutputDrainTimeout;
            // Both waits share one 15 s budget: stderr gets only what stdout left, so the total
            // wait after exit is at most OutputDrainTimeout.
            var stdoutFlushed = stdoutClosed.Wait(OutputDrainTimeout);
            var remaining = drainDeadline - DateTime.UtcNow;
            // A negative TimeSpan (other than -1 ms) would throw, so the remainder is clamped to
            // zero.
            var stderrFlushed = stderrClosed.Wait(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);

            if (!(stdoutFlushed && stderrFlushed) && hasOutputFile)
            {
                LoggingUtils.Log(outputFilePath,
                    $"Process {process.Id} exited, but its output stayed open for {OutputDrainTimeout.TotalSeconds:0}s - " +
                    $"a child it started (browser, driver, python) is still running and holds it. Continuing without waiting.",
                    null, LogLevel.Warning);
                try
                {
                    // Cancelling stops handlers from writing into the log after the summary below;
                    // each cancel may throw when reading was never started, hence the empty
                    // catches.
                    process.CancelOutputRead();
                }
                catch
                {
                }

                try
                {
                    process.CancelErrorRead();
                }
                catch
                {
                }
            }

            var elapsed = DateTime.Now - startTime;
            // A killed process reports TimeoutExitCode instead of its real exit code, so callers
            // can tell a timeout from a tool failure.
            var exitCode = timedOut ? TimeoutExitCode : process.ExitCode;

            if (hasOutputFile)
            {
                LoggingUtils.Log(outputFilePath, "========== PROCESS FINISHED ==========");
                LoggingUtils.Log(outputFilePath, $"Exit Code: {exitCode}{(timedOut ? " (killed after timeout)" : "")}",
                    null, exitCode == 0 ? LogLevel.Information : LogLevel.Error);
                LoggingUtils.Log(outputFilePath, $"Duration: {elapsed.TotalSeconds:F1} s");
                LoggingUtils.Log(outputFilePath, $"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                LoggingUtils.Log(outputFilePath, "======================================");
            }

            return exitCode;
        }
    }

    /// <summary>
    /// Case-insensitive substring check, so "errors: 0" or "NoException" also count as errors; this
    /// only sets the log level.
    /// </summary>
    private static bool LooksLikeError(string line)
    {
        return line.Contains("ERROR", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("CRITICAL", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("Traceback", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("Exception", StringComparison.OrdinalIgnoreCase);
    }

    private static void LogProcessContext(string outputFilePath, string processPath, string arguments,
        string workingDirectory, int timeoutMinutes, string pathPrefix = "")
    {
        LoggingUtils.Log(outputFilePath, "========== PROCESS STARTED ==========");
        LoggingUtils.Log(outputFilePath, "Command: " + processPath);
        LoggingUtils.Log(outputFilePath, "Arguments: " + arguments);
        LoggingUtils.Log(outputFilePath, $"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        LoggingUtils.Log(outputFilePath,
            "Timeout: " + (timeoutMinutes > 0 ? timeoutMinutes + " minute(s)" : "none"));
        // The file may be replaced or locked between the existence check and here; metadata is
        // optional, so failure only logs a warning.
        try
        {
            var info = new FileInfo(processPath);
            LoggingUtils.Log(outputFilePath, $"Executable size: {info.Length} bytes, modified: {info.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
            var version = FileVersionInfo.GetVersionInfo(processPath);
            if (!string.IsNullOrEmpty(version.FileVersion))
                LoggingUtils.Log(outputFilePath, "Executable version: " + version.FileVersion);
        }
        catch (Exception ex)
        {
            LoggingUtils.Log(outputFilePath, "Could not read executable metadata: " + ex.Message, null, LogLevel.Warning);
        }

        LoggingUtils.Log(outputFilePath,
            "Working directory: " + (string.IsNullOrEmpty(workingDirectory)
                ? Environment.CurrentDirectory + " (inherited)"
                : workingDirectory));
        if (!string.IsNullOrWhiteSpace(pathPrefix))
            LoggingUtils.Log(outputFilePath, "PATH prefix: " + pathPrefix);
        LoggingUtils.Log(outputFilePath,
            "Running as user: " + Environment.UserDomainName + "\\" + Environment.UserName);
        LoggingUtils.Log(outputFilePath, "Machine: " + Environment.MachineName);

        // Robots fail in non-reproducible ways depending on where they run (proxy, CA bundle,
        // CONDA_ENVS_PATH). Record the variables that matter so a failed run is self-explaining.
        foreach (var name in new[]
                 {
                     "HTTP_PROXY", "HTTPS_PROXY", "NO_PROXY", "REQUESTS_CA_BUNDLE", "SSL_CERT_FILE",
                     "CONDA_ENVS_PATH", "ROBOCORP_HOME", "EVVADOR_HOME"
                 })
        {
            var value = Environment.GetEnvironmentVariable(name);
            LoggingUtils.Log(outputFilePath, $"  env {name}=" + (string.IsNullOrEmpty(value) ? "(not set)" : value));
        }

        LoggingUtils.Log(outputFilePath, "=====================================");
    }

    /// <summary>
    /// Runs RefreshEnv.cmd and then innerCommand through the shell's stdin so the inner command
    /// sees refreshed variables. Stderr is read while stdout is, so a child filling the stderr
    /// pipe first cannot block both sides.
    /// </summary>
    public int StartCommandAndWaitForExitInnerCommand(string command, string innerCommand, string arguments = "",
        string outputFilePath = "")
    {
        using (var process = Process.Start(new ProcessStartInfo
               {
                   FileName = command,
                   Arguments = arguments,
                   UseShellExecute = false,
                   CreateNoWindow = false,
                   RedirectStandardInput = true,
                   RedirectStandardOutput = true,
                   RedirectStandardError = true,
                   WindowStyle = ProcessWindowStyle.Normal
               }))
        {
            using (var sw = process.StandardInput)
            {
                if (sw.BaseStream.CanWrite)
                {
                    // Quoted because the tools path may contain spaces.
                    sw.WriteLine("\"" + Path.Combine(Utils.ToolsPath, "RefreshEnv.cmd") + "\"");
                    sw.WriteLine(innerCommand);
                    // "exit" ends the shell; without it ReadToEnd never sees EOF and the call
                    // hangs.
                    sw.WriteLine("exit");
                    // Capture the error output
                    var errorRead = process.StandardError.ReadToEndAsync();
                    var output = process.StandardOutput.ReadToEnd();
                    var error = errorRead.Result;
                    LoggingUtils.Log(outputFilePath, output, null, LogLevel.Information);
                    if (!string.IsNullOrEmpty(error))
                    {
                        LoggingUtils.Log(outputFilePath, error, null, LogLevel.Error);
                    }
                }
            }

            process.WaitForExit();
            return process.ExitCode;
        }
    }


    /// <summary>
    /// Stdout goes to the output file when one is given, otherwise the output event writes it to
    /// the console; stderr is not redirected, so its event never fires.
    /// </summary>
    public int StartCommandAndWaitForExit(string command, string arguments = "", string outputFilePath = "")
    {
        using (var process = Process.Start(new ProcessStartInfo
               {
                   FileName = command,
                   Arguments = arguments,
                   RedirectStandardOutput = true, // Redirect the output to the command window of the started
                   // process
                   UseShellExecute = false, // Set to true if you want to use a separate command window for the
                   // process
                   CreateNoWindow = false,
                   RedirectStandardInput = true
               }))
        {
            // Subscribe to events for receiving output and error data
            process.OutputDataReceived += (s, e) => { Console.WriteLine(e.Data); };

            process.ErrorDataReceived += (s, e) => { Console.WriteLine(e.Data); };

            if (!string.IsNullOrEmpty(outputFilePath))
                using (var sw = new StreamWriter(outputFilePath))
                {
                    sw.WriteLine(process.StandardOutput.ReadToEnd());
                }
            else
                process.BeginOutputReadLine();

            process.WaitForExit();

            return process.ExitCode;
        }
    }

    /// <summary>
    /// Stdout is redirected, so the caller must read it or the child may block once the pipe buffer
    /// fills.
    /// </summary>
    public Process StartCommand(string command, string arguments = "")
    {
        return Process.Start(new ProcessStartInfo
        {
            FileName = command,
            Arguments = arguments,
            RedirectStandardOutput = true, // Redirect the output to the command window of the started process
            UseShellExecute = false, // Set to true if you want to use a separate command window for the process
            CreateNoWindow = true
        });
    }

    public Process StartCommandWindow(string command, string arguments = "", bool hidden = false)
    {
        return Process.Start(new ProcessStartInfo
        {
            FileName = command,
            Arguments = arguments,
            UseShellExecute = false, // Set to true if you want to use a separate command window for the process
            CreateNoWindow = hidden,
            WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
        });
    }

    /// <summary>
    /// Exited is hooked after Start, so a very short process may already have exited by then;
    /// outputFilePath is ignored.
    /// </summary>
    public Process CreateProcess(string command, string arguments = "", EventHandler exitedHandler = null,
        string outputFilePath = "")
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = command,
                Arguments = arguments,
                RedirectStandardInput = true,
                RedirectStandardError = false,
                UseShellExecute = false,
                RedirectStandardOutput = false,
                CreateNoWindow = false,
                WindowStyle = ProcessWindowStyle.Normal
            }
        };

        process.Start();

        if (exitedHandler != null)
        {
            process.EnableRaisingEvents = true;
            process.Exited += exitedHandler;
        }

        return process;
    }

    /// <summary>
    /// Same as CreateProcess but without a console window; outputFilePath is ignored.
    /// </summary>
    public Process CreateProcessNoWindow(string command, string arguments = "", EventHandler exitedHandler = null,
        string outputFilePath = "")
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = command,
                Arguments = arguments,
                RedirectStandardInput = true,
                RedirectStandardError = false,
                UseShellExecute = false,
                RedirectStandardOutput = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Normal
            }
        };

        process.Start();

        if (exitedHandler != null)
        {
            process.EnableRaisingEvents = true;
            process.Exited += exitedHandler;
        }

        return process;
    }

    #endregion
}
