/*
 * Runs shell commands through ProcessManager's three start methods with output larger than a pipe
 * buffer, and fails if a call does not return within 30 seconds. EnvironmentSpecTests checks that
 * EnvironmentSpec.TryRead refuses requirements lines naming local paths while accepting URL
 * references.
 */
using EvvaDor.WindowsFlow.ClassLibrary.Processes;

namespace EvvaDor.WindowsFlow.Tests;

public class ProcessManagerTests
{
    /// <summary>More than a pipe holds, on stdout and on stderr.</summary>
    private const string Flood = "head -c 300000 /dev/zero | tr '\\0' y; head -c 300000 /dev/zero | tr '\\0' n >&2";

    /// <summary>
    /// Runs the call on the thread pool, so a child blocked on a full pipe makes the timed wait
    /// fail instead of hanging the test run. task.Result then hands back the exit code.
    /// </summary>
    private static T Within<T>(Func<T> call)
    {
        var task = Task.Run(call);
        Assert.True(task.Wait(TimeSpan.FromSeconds(30)), "the child blocked on a full pipe");
        return task.Result;
    }

    [Fact]
    public void A_child_writing_more_than_a_pipe_holds_finishes_without_an_output_file_and_behind_a_shell()
    {
        var manager = new ProcessManager();
        var log = Path.Combine(TempFolder.Create(), "inner.txt");

        Assert.Equal(0, Within(() => manager.StartProcess("/bin/sh", $"-c \"{Flood}\"")));
        Assert.Equal(0, Within(() => manager.StartCommandAndWaitForExit("/bin/sh", "-c \"head -c 300000 /dev/zero\"")));
        // The log path is passed as the output file. The assertion expects the echo written after
        // the stderr flood to reach it.
        Assert.Equal(0, Within(() => manager.StartCommandAndWaitForExitInnerCommand("/bin/sh", "head -c 300000 /dev/zero >&2; echo done", "", log)));
        Assert.Contains("done", File.ReadAllText(log));
    }
}

public class EnvironmentSpecTests
{
    [Fact]
    public void Requirements_naming_a_local_path_are_not_cached_while_urls_are()
    {
        var robot = TempFolder.Create();
        File.WriteAllText(Path.Combine(robot, "evvador.yaml"), "run:\n  entrypoint: main.py\nenvironment:\n  requirements: requirements.txt\n");

        // A Windows drive path, a Unix absolute path, a backslash-rooted path and a relative path
        // are each refused, and the reason quotes the offending line.
        foreach (var line in new[] { @"C:\wheels\a-1.0-py3-none-any.whl", "/opt/wheels/b.whl", @"\share\c.whl", "wheels/d.whl" })
        {
            File.WriteAllText(Path.Combine(robot, "requirements.txt"), "requests==2.31.0\n" + line + "\n");
            Assert.Null(EnvironmentSpec.TryRead(robot, out var reason));
            Assert.Equal($"requirements.txt references other files or local paths: '{line}'", reason);
        }

        // A direct URL reference and an extra index URL are both accepted, so only local paths
        // block the read.
        File.WriteAllText(Path.Combine(robot, "requirements.txt"), "pkg @ https://example.org/pkg-1.0.whl\n--extra-index-url https://example.org/simple\n");
        Assert.NotNull(EnvironmentSpec.TryRead(robot, out _));
    }
}
