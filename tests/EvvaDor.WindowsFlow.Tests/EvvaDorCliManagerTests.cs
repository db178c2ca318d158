/*
 * Checks how the CLI manager builds each command line and reports exit codes, using a shell script
 * named evvador-cli.exe in a temp folder. The script echoes its arguments and exits with 3. When
 * --help is the second argument, it instead prints one option line and exits 0. Runs write the
 * CLI's output into the given log with [stdout] tags.
 */
using EvvaDor.WindowsFlow.ClassLibrary.Processes;

namespace EvvaDor.WindowsFlow.Tests;

public class EvvaDorCliManagerTests
{
    /// <summary>A CLI that lists --env-prefix in its run help and otherwise exits with 3.</summary>
    private static string FakeCli(string folder)
    {
        var path = Path.Combine(folder, "evvador-cli.exe");
        File.WriteAllText(path, "#!/bin/sh\nif [ \"$2\" = \"--help\" ]; then echo \"  --env-prefix PATH\"; exit 0; fi\necho \"called with $*\"\nexit 3\n");
        // Makes the script executable by its owner so it can be started directly.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public void Each_phase_runs_the_cli_with_its_command_line_and_returns_its_exit_code()
    {
        var folder = TempFolder.Create();
        var cli = new EvvaDorCliManager(FakeCli(folder), folder);
        var log = Path.Combine(folder, "log.txt");

        Assert.Equal(3, cli.WithInit().RunEvvaDorInCMD(log));
        Assert.Equal(3, cli.WithEnvFromDirectory("/robots/r1").RunEvvaDorInCMD(log));
        // An empty cache path leaves --env-prefix off the command line, while /cache/k1 adds it.
        Assert.Equal(3, cli.WithRun("/robots/r1", "42", "").RunEvvaDorInCMD(log));
        Assert.Equal(3, cli.WithRun("/robots/r1", "42", "/cache/k1").RunEvvaDorInCMD(log));

        // Output lines are picked by their [stdout] tag, one per run in the order the runs were
        // made.
        var stdout = File.ReadAllLines(log).Where(l => l.Contains("[stdout]")).ToList();
        Assert.EndsWith("called with init", stdout[0]);
        Assert.EndsWith("called with env --path /robots/r1", stdout[1]);
        Assert.EndsWith("called with run --path /robots/r1 --process-id 42", stdout[2]);
        Assert.EndsWith("called with run --path /robots/r1 --process-id 42 --env-prefix /cache/k1", stdout[3]);
        Assert.True(cli.SupportsRunOption("--env-prefix"));
        Assert.False(cli.SupportsRunOption("--no-such-option"));
    }

    [Fact]
    public void A_missing_cli_fails_preflight_with_its_reason_and_returns_minus_1002()
    {
        var folder = TempFolder.Create();
        var cli = new EvvaDorCliManager(Path.Combine(folder, "evvador-cli.exe"), folder);
        var log = Path.Combine(folder, "preflight.txt");

        // The file was never created, so preflight fails and logs why.
        Assert.False(cli.Preflight(log));
        Assert.Contains("evvador-cli.exe is missing on the agent machine", File.ReadAllText(log));
        Assert.Equal(ProcessManager.ExecutableMissingExitCode, cli.WithInit().RunEvvaDorInCMD(log));
    }

    [Fact]
    public void A_platform_stage_limit_replaces_the_local_one_in_whole_minutes()
    {
        var cli = new EvvaDorCliManager("", TempFolder.Create());
        var local = cli.TimeoutMinutes;

        // 61 seconds round up to 2 whole minutes; null keeps the local limit.
        Assert.Equal(2, cli.WithTimeoutSeconds(61).TimeoutMinutes);
        Assert.Equal(local, cli.WithTimeoutSeconds(null).TimeoutMinutes);
        // The empty path given to the constructor falls back to Tools/evvador-cli.exe.
        Assert.EndsWith(Path.Combine("Tools", "evvador-cli.exe"), cli.EvvaDorPath);
    }
}
