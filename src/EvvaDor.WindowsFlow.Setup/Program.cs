using System.Runtime.InteropServices;
using EvvaDor.WindowsFlow.ClassLibrary;

namespace EvvaDor.WindowsFlow.Setup;

/// <summary>Modes:
///   --first-run                   settings and tools inspection, then the main window
///   --tray                        only the icon next to the clock
///   --import <file>               merge key/value pairs of another Settings.json and exit
///   --run <folder>                attended automation run in the console
///   --run <folder> --rebuild-env  same, but the environment is installed again even though it is already there</summary>
internal static class Program
{
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    [STAThread]
    private static int Main(string[] args)
    {
        // Defaults to the executable's folder when no install directory is passed.
        var installDir = ArgValue(args, "--install-dir") ?? AppContext.BaseDirectory;
        // Import and attended runs exit before Windows Forms is initialised, so they never show a
        // window.
        if (ArgValue(args, "--import") is { } importPath)
        {
            return Import(installDir, importPath);
        }
        if (ArgValue(args, "--run") is { } runFolder)
        {
            return RunAttended(runFolder, args.Contains("--rebuild-env", StringComparer.OrdinalIgnoreCase));
        }

        ApplicationConfiguration.Initialize();
        if (args.Contains("--tray", StringComparer.OrdinalIgnoreCase))
        {
            return RunTray(installDir);
        }
        // A missing or non-numeric --tab gives null, not an error.
        int? tab = int.TryParse(ArgValue(args, "--tab"), out var t) ? t : null;
        Application.Run(new MainForm(installDir, args.Contains("--first-run", StringComparer.OrdinalIgnoreCase), tab));
        return 0;
    }

    /// <summary>The tray icon of one account: only one runs per account (the mutex); a second launch
    /// wakes up the already running one through its named event and closes.</summary>
    private static int RunTray(string installDir)
    {
        // The user name in the name gives one tray per account; "Local\" confines it to the
        // current session.
        var instance = "Local\\EvvaDor.WindowsFlow.Tray." + Environment.UserName;
        using var mutex = new Mutex(true, instance, out var first);
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, instance + ".Show");
        // Another instance owns the mutex: signal it to show its popup and leave.
        if (!first)
        {
            show.Set();
            return 0;
        }

        var tray = new TrayApp(installDir);
        // WaitOne blocks for good, so the thread is a background one and does not keep the process
        // alive after the tray exits.
        var listener = new Thread(() => { while (show.WaitOne()) tray.ShowPopup(); }) { IsBackground = true };
        listener.Start();
        Application.Run(tray);
        return 0;
    }

    /// <summary>Runs the automation in the given folder in this console, printing its status and where the logs are.</summary>
    private static int RunAttended(string robotFolder, bool rebuildEnvironment)
    {
        // -1 attaches to the parent process's console, so the output reaches the shell that
        // started this GUI executable.
        AttachConsole(-1);
        var error = AttendedRunner.Validate(robotFolder);
        if (error is not null)
        {
            Console.Error.WriteLine(error);
            // Exit code 2 means the folder failed validation; 1 means the run itself failed.
            return 2;
        }

        var runner = new AttendedRunner(robotFolder, status => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {status}"))
        {
            ForceEnvironment = rebuildEnvironment
        };
        Console.WriteLine("Automatyzacja: " + robotFolder);
        Console.WriteLine("Folder roboczy: " + runner.WorkDirectory);
        var result = runner.Run(CancellationToken.None);
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {result.Message}");
        Console.WriteLine("Logi: " + Path.Combine(runner.WorkDirectory, "logs"));
        return result.Success ? 0 : 1;
    }

    private static int Import(string installDir, string importPath)
    {
        try
        {
            var store = SettingsStore.Load(installDir);
            store.MergeFrom(importPath);
            store.Save();
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"Import of {importPath} failed: {exception.Message}");
            return 1;
        }
    }

    private static string? ArgValue(string[] args, string name)
    {
        var index = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        // A flag that is the last argument has no value and yields null.
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }
}
