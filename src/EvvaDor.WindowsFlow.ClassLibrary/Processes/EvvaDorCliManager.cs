using Microsoft.Extensions.Logging;

namespace EvvaDor.WindowsFlow.ClassLibrary.Processes;

/// <summary>
/// Drives evvador-cli: builds the command line of one phase (init, env, run) and runs it as a
/// direct child through <see cref="ProcessManager.StartProcess"/> with this manager's timeout and
/// extra environment.
/// </summary>
public class EvvaDorCliManager
{
    private readonly ProcessManager _processManager = new ProcessManager();
    private readonly string _workingDirectory;
    private string _arguments = string.Empty;

    /// <param name="evvaDorPath">The CLI; empty means evvador-cli.exe in the Tools folder.</param>
    /// <param name="workingDirectory">Where the CLI runs.</param>
    public EvvaDorCliManager(string evvaDorPath, string workingDirectory)
    {
        EvvaDorPath = string.IsNullOrEmpty(evvaDorPath) ? Path.Combine(Utils.ToolsPath, "evvador-cli.exe") : evvaDorPath;
        _workingDirectory = workingDirectory;
        TimeoutMinutes = LocalTimeoutMinutes();
    }

    public string EvvaDorPath { get; }

    /// <summary>How long one phase may run before it is killed (-1001); 0 means no limit.</summary>
    public int TimeoutMinutes { get; private set; }

    /// <summary>Variables set on the CLI process only.</summary>
    public Dictionary<string, string> ExtraEnvironment { get; } = new Dictionary<string, string>();

    /// <summary>
    /// The platform's limit for the next phase, rounded up to whole minutes; null keeps the local
    /// EvvaDorCliTimeoutMinutes.
    /// </summary>
    public EvvaDorCliManager WithTimeoutSeconds(int? seconds)
    {
        TimeoutMinutes = seconds is > 0 ? (seconds.Value + 59) / 60 : LocalTimeoutMinutes();
        return this;
    }

    public EvvaDorCliManager WithTimeoutMinutes(int minutes)
    {
        TimeoutMinutes = minutes;
        return this;
    }

    public EvvaDorCliManager WithInit()
    {
        _arguments = "init";
        return this;
    }

    public EvvaDorCliManager WithEnvFromDirectory(string directory)
    {
        _arguments = $"env --path \"{directory}\"";
        return this;
    }

    public EvvaDorCliManager WithRun(string path, string processId, string envPrefix)
    {
        _arguments = $"run --path \"{path}\" --process-id {processId}"
                     + (string.IsNullOrEmpty(envPrefix) ? string.Empty : $" --env-prefix \"{envPrefix}\"");
        return this;
    }

    /// <summary>Runs the phase last chosen; the CLI's exit code, -1001 on timeout, -1002 when the CLI is missing.</summary>
    public int RunEvvaDorInCMD(string logPath)
        => _processManager.StartProcess(EvvaDorPath, _arguments, logPath, _workingDirectory, TimeoutMinutes,
            environmentOverrides: ExtraEnvironment);

    /// <summary>Whether the CLI is there to run the phases; writes why not into <paramref name="logPath"/>.</summary>
    public bool Preflight(string logPath)
    {
        if (File.Exists(EvvaDorPath))
        {
            LoggingUtils.Log(logPath, "evvador-cli found: " + EvvaDorPath);
            return true;
        }

        LoggingUtils.Log(logPath, $"evvador-cli.exe is missing on the agent machine: {EvvaDorPath} does not exist. Reinstall the agent or copy evvador-cli.exe into {Path.GetDirectoryName(EvvaDorPath)}.",
            null, LogLevel.Error);
        return false;
    }

    /// <summary>Whether <c>evvador-cli run --help</c> lists the option.</summary>
    public bool SupportsRunOption(string option)
    {
        var helpLog = Path.Combine(Path.GetTempPath(), "evvador-cli-help-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            return _processManager.StartProcess(EvvaDorPath, "run --help", helpLog, _workingDirectory, 1) == 0
                   && File.ReadAllLines(helpLog).Any(line => line.Contains("[stdout]") && line.Contains(option));
        }
        catch
        {
            return false;
        }
        finally
        {
            try { File.Delete(helpLog); } catch { }
        }
    }

    private static int LocalTimeoutMinutes()
    {
        try
        {
            return Utils.InstallationSettings.EvvaDorCliTimeoutMinutes;
        }
        catch
        {
            // No Settings.json: the phases run without a local limit.
            return 0;
        }
    }
}
