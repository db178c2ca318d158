/*
 * Shared helpers for the Setup tests: they locate the repository and the built Setup executable,
 * make unique temp folders with install or robot content, run Setup as a child process under mono,
 * and drive WinForms controls. Until pumps Application events on the calling thread while it
 * polls, so UI work queued to that thread can progress during a wait. All and Field reach into a
 * control tree and its private fields, which the page tests use to click and read controls by
 * name. Tests in this assembly run one at a time.
 */
using System.Diagnostics;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvvaDor.WindowsFlow.Setup.Tests;

/// <summary>Setup's build (bin/setup) and the agent folder it configures (bin/agent), as the README starts them.</summary>
internal static class Setup
{
    /// <summary>
    /// Computed once, by walking up from the test binaries' folder to the first folder that holds
    /// EvvaDor.WindowsFlow.sln.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();
    public static string Exe => Path.Combine(RepoRoot, "bin", "setup", "EvvaDor.WindowsFlow.Setup.exe");
    public static string AgentFolder => Path.Combine(RepoRoot, "bin", "agent");

    public static string TempFolder()
    {
        // A fresh GUID in N format (32 hex digits, no dashes) makes each folder unique under
        // evvador-setup-tests.
        var path = Path.Combine(Path.GetTempPath(), "evvador-setup-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>An install folder with a Tools/Settings.json of the given text.</summary>
    public static string InstallFolder(string settings)
    {
        var folder = TempFolder();
        Directory.CreateDirectory(Path.Combine(folder, "Tools"));
        File.WriteAllText(Path.Combine(folder, "Tools", "Settings.json"), settings);
        return folder;
    }

    /// <summary>Runs Setup under Mono with the arguments; its exit code, standard output and error.</summary>
    public static (int ExitCode, string Output, string Error) Run(params string[] arguments)
    {
        // Each argument is wrapped in double quotes, so Run("a b") passes one argument that
        // contains a space.
        var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(info)!;
        // Standard error is drained asynchronously while standard output is read to its end, so a
        // child that fills either pipe cannot block the other.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        // Setup gets up to 180 seconds; the exit code is read only after it has exited.
        Assert.True(process.WaitForExit(180_000), "Setup did not finish");
        return (process.ExitCode, output, error.Result);
    }

    /// <summary>A robot folder whose entrypoint ends with the given Python.</summary>
    public static string RobotFolder(string entrypoint = "print('robot ok')")
    {
        var folder = TempFolder();
        File.WriteAllText(Path.Combine(folder, "evvador.yaml"),
            "version: 1\nrun:\n  type: python\n  entrypoint: main.py\nenvironment:\n  requirements: requirements.txt\n");
        File.WriteAllText(Path.Combine(folder, "requirements.txt"), "requests\n");
        // main.py starts with import sys, so the given line can use sys without importing it.
        File.WriteAllText(Path.Combine(folder, "main.py"), "import sys\n" + entrypoint + "\n");
        return folder;
    }

    /// <summary>Pumps the UI thread until the condition holds.</summary>
    public static void Until(Func<bool> condition, int seconds, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before any wait, so one that is already true returns at once.
        // Each miss checks the deadline, pumps pending UI messages, then sleeps 50 ms.
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
            Application.DoEvents();
            Thread.Sleep(50);
        }
    }

    public static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            // Depth-first: a match is yielded before its own descendants, which are searched too.
            // The root itself is never yielded.
            if (child is T match) yield return match;
            foreach (var nested in All<T>(child)) yield return nested;
        }
    }

    public static T Field<T>(object owner, string name)
        => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    private static string FindRepoRoot()
    {
        var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "EvvaDor.WindowsFlow.sln"))) folder = folder.Parent!;
        return folder.FullName;
    }
}
