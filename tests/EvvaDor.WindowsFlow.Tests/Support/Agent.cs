/*
 * Copies the built install folder to a fresh temp folder and rewrites its Tools/Settings.json with
 * broker credentials, a destination folder and a unique operator name. It then starts the folder's
 * programs with the stubs folder first on PATH, appending their console output to <program>.out.
 * Every process it starts is kept and, on Dispose, killed along with its children, so a test's
 * using block ends them all. Log and WaitForLog read the log files the programs write into the
 * folder, and WaitForLog polls through Eventually every 250 ms until a deadline.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace EvvaDor.WindowsFlow.Tests;

/// <summary>
/// A copy of the built install folder (bin/agent) with its own Tools/Settings.json, whose programs
/// the tests start as the service manager and the service would.
/// </summary>
internal sealed class Agent : IDisposable
{
    /// <summary>
    /// Found once by walking up from the test binaries to the folder holding
    /// EvvaDor.WindowsFlow.sln. If there is none, folder becomes null at the filesystem root and
    /// the next lookup throws.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();
    public static string InstallFolder => Path.Combine(RepoRoot, "bin", "agent");

    private readonly List<Process> _processes = new();

    public string Folder { get; } = TempFolder.Create();
    public string Destination { get; }
    /// <summary>
    /// A unique name keeps each agent's per-operator queues and telemetry apart from those of other
    /// tests on the same broker.
    /// </summary>
    public string OperatorName { get; } = "op-" + Guid.NewGuid().ToString("N")[..8];

    public Agent(Action<JsonObject>? settings = null)
    {
        CopyFolder(InstallFolder, Folder);
        Destination = Directory.CreateDirectory(Path.Combine(Folder, "dest")).FullName;
        // The defaults are written first and the caller's changes last, so a test can override any
        // of them.
        WriteSettings(s =>
        {
            s["brokerconsoleurl"] = "amqps://localhost:5671";
            s["brokerconsolelogin"] = Platform.User;
            s["brokerconsolepassword"] = Platform.Password;
            s["destinationFolder"] = Destination;
            s["operatorName"] = OperatorName;
            settings?.Invoke(s);
        });
    }

    public string SettingsPath => Path.Combine(Folder, "Tools", "Settings.json");

    public void WriteSettings(Action<JsonObject> change)
    {
        // Reads, edits and rewrites the whole file, so a change made while a program runs lands in
        // the file that program reads.
        var settings = JsonNode.Parse(File.ReadAllText(SettingsPath))!.AsObject();
        change(settings);
        File.WriteAllText(SettingsPath, settings.ToJsonString());
    }

    /// <summary>Starts one of the install folder's programs; its console output goes to &lt;program&gt;.out.</summary>
    public Process Start(string program, params string[] arguments)
    {
        var info = new ProcessStartInfo(Path.Combine(Folder, program))
        {
            WorkingDirectory = Folder,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        // Putting stubs first makes commands such as sc resolve to the repository's stubs. ':' is
        // the Unix PATH separator.
        info.Environment["PATH"] = Path.Combine(RepoRoot, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        var output = Path.Combine(Folder, program + ".out");
        var process = Process.Start(info)!;
        // Stdout and stderr events can arrive on different threads, so one lock serialises appends
        // to the shared .out file.
        var writer = new object();
        // A null line marks the end of a stream and is skipped.
        void Append(string? line) { if (line != null) lock (writer) File.AppendAllText(output, line + "\n"); }
        process.OutputDataReceived += (_, e) => Append(e.Data);
        process.ErrorDataReceived += (_, e) => Append(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
        return process;
    }

    public string Log(string name)
    {
        var path = Path.Combine(Folder, name);
        // A missing file, or an IOException while the program holds the file, yields an empty
        // string, so a poll simply tries again.
        try { return File.Exists(path) ? File.ReadAllText(path) : string.Empty; }
        catch (IOException) { return string.Empty; }
    }

    /// <summary>Waits until the log holds <paramref name="text"/>, or fails with the log.</summary>
    public void WaitForLog(string name, string text, int seconds = 30)
        => Eventually.True(() => Log(name).Contains(text), seconds, () => $"'{text}' not in {name}:\n{Log(name)}");

    /// <summary>Asks the process to stop as the service manager does (SIGTERM) and waits for it.</summary>
    public static void Terminate(Process process)
    {
        // SIGTERM is sent through the kill command because Process.Kill on Unix sends SIGKILL,
        // which gives the program no chance to run its shutdown.
        Process.Start("kill", $"-TERM {process.Id}")!.WaitForExit();
        Assert.True(process.WaitForExit(30_000), "the process did not stop on SIGTERM");
    }

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            // Kill(true) also ends child processes. An InvalidOperationException, raised when the
            // process is no longer available, is ignored.
            try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
        }
    }

    private static void CopyFolder(string source, string target)
    {
        foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(directory.Replace(source, target));
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = file.Replace(source, target);
            File.Copy(file, copy, true);
            // Copies keep their Unix permission bits, so the programs stay executable.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(copy, File.GetUnixFileMode(file));
        }
    }

    private static string FindRepoRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "EvvaDor.WindowsFlow.sln"))) folder = folder.Parent!;
        return folder.FullName;
    }
}

internal static class Eventually
{
    public static void True(Func<bool> condition, int seconds, Func<string> failure)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // The condition is checked before the deadline, so a condition that becomes true just
            // after the deadline still passes. The failure message is built only on failure, so it
            // holds the log as it is at that moment.
            if (DateTime.UtcNow > deadline) Assert.Fail(failure());
            Thread.Sleep(250);
        }
    }
}
