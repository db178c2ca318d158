/*
 * Runs a local automation folder on demand. It mirrors the source folder into its own work
 * directory under the configured root and runs the CLI's one-time init. It then gets a Python
 * environment either from a shared cache or from the CLI's env command, and finally runs the
 * robot. Env is rebuilt only when a SHA-256 of the copied manifest files differs from the one
 * stored beside the copy, or when ForceEnvironment is set. Each phase logs into
 * WorkDirectory\logs. Run checks the cancellation token only between phases, while Stop kills the
 * CLI processes this process started.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using EvvaDor.WindowsFlow.ClassLibrary;
using EvvaDor.WindowsFlow.ClassLibrary.Processes;

namespace EvvaDor.WindowsFlow.Setup;

public sealed class AttendedRunner
{
    private static readonly string[] ManifestFiles = ["evvador.yaml", "robot.yaml", "conda.yaml", "requirements.txt"];
    /// <summary>
    /// Only the first segment of each relative path is checked, so "output\a.txt" is skipped while
    /// "src\output\a.txt" is still copied.
    /// </summary>
    private static readonly string[] IgnoredSourceDirs = [".git", ".venv", "venv", "__pycache__", "output"];

    /// <summary>
    /// These names are joined under WorkDirectory\logs by LogPath, and SyncSource deletes all three
    /// before each run so every log holds only the current run.
    /// </summary>
    public const string InitLogName = "EvvaDor_InitLog.txt";
    public const string EnvLogName = "EvvaDor_EnvLog.txt";
    public const string RunLogName = "EvvaDor_RunLog.txt";
    /// <summary>
    /// Holds the hex manifest hash of the last successful in-place environment; it is compared
    /// trimmed against ManifestHash.
    /// </summary>
    private const string EnvHashFile = ".attended-env.sha256";
    /// <summary>
    /// The marker lives in ToolsHome rather than WorkDirectory, so init runs once per tools home
    /// and is shared by every automation.
    /// </summary>
    private const string InitDoneFile = "init.done";
    /// <summary>
    /// Captured at construction and used for RunId, the duration in the success message, and Stop's
    /// filter on process start time.
    /// </summary>
    private readonly DateTime _startedAt = DateTime.Now;
    private readonly Action<string> _status;
    private readonly string _sourceDirectory;

    public static string ProfileDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "EvvaDor", "WindowsFlow", "attended");

    /// <summary>
    /// Katalog domowy dla evvador-cli. Gdy katalog roboczy wskazano w <c>work-root.txt</c>,
    /// jest to podkatalog <c>home</c> w <see cref="RootDirectory"/>; w przeciwnym razie
    /// zwykły profil użytkownika.
    /// </summary>
    public static string ToolsHome => UsesSeparateHome
        ? Path.Combine(RootDirectory, "home")
        : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Full paths are compared case-insensitively with trailing backslashes trimmed, so "C:\Work\"
    /// and "c:\work" match; a work-root.txt pointing at the profile directory itself also gives
    /// false.
    /// </summary>
    private static bool UsesSeparateHome =>
        !string.Equals(Path.GetFullPath(RootDirectory).TrimEnd('\\'),
                       Path.GetFullPath(ProfileDirectory).TrimEnd('\\'),
                       StringComparison.OrdinalIgnoreCase);

    private static string WorkRootSettingPath => Path.Combine(ProfileDirectory, "work-root.txt");

    /// <summary>
    /// Katalog roboczy środowiska, wskazany w <c>work-root.txt</c>; bez tego pliku
    /// <see cref="ProfileDirectory"/>.
    /// </summary>
    public static string RootDirectory
    {
        // The setting file is read on every access; a missing, unreadable, empty or
        // whitespace-only file falls back to ProfileDirectory.
        get
        {
            try
            {
                if (File.Exists(WorkRootSettingPath))
                {
                    var configured = File.ReadAllText(WorkRootSettingPath).Trim();
                    if (configured.Length > 0)
                        return configured;
                }
            }
            catch
            {
                // przy błędzie odczytu - zwykły profil
            }
            return ProfileDirectory;
        }
        set
        {
            // The profile directory must exist before WriteAllText can create the setting file;
            // the value is stored untrimmed and the getter trims it.
            Directory.CreateDirectory(ProfileDirectory);
            File.WriteAllText(WorkRootSettingPath, value);
        }
    }
    /// <summary>
    /// Fixed at construction, so changing RootDirectory later does not move an existing runner.
    /// </summary>
    public string WorkDirectory { get; }
    public string RunId { get; }
    /// <summary>
    /// When set, both the stored-hash check and the cache are bypassed, so the env command always
    /// runs.
    /// </summary>
    public bool ForceEnvironment { get; init; }

    public AttendedRunner(string sourceDirectory, Action<string> status)
    {
        // Normalised because SafeName hashes this string, so relative and absolute forms of one
        // folder map to the same work directory.
        _sourceDirectory = Path.GetFullPath(sourceDirectory);
        _status = status;
        WorkDirectory = Path.Combine(RootDirectory, "robots", SafeName(_sourceDirectory));
        // The time has one-second resolution, so two runs by the same user in the same second get
        // the same id.
        RunId = $"attended-{Environment.UserName}-{_startedAt:yyyyMMdd-HHmmss}";
    }

    /// <summary>
    /// Returns null when the folder is usable, otherwise a message for the user; only the folder's
    /// top level is searched for manifest files.
    /// </summary>
    public static string? Validate(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            return "Folder nie istnieje.";
        if (!ManifestFiles.Any(f => File.Exists(Path.Combine(directory, f))))
            return "W folderze nie ma evvador.yaml, robot.yaml, conda.yaml ani requirements.txt - to nie wygląda na automatyzację.";
        return null;
    }

    /// <summary>
    /// Kopiuje automatyzację, wykonuje init (raz, z markerem), przygotowuje środowisko
    /// (z cache albo przez env, tylko po zmianie manifestu) i uruchamia robota.
    /// </summary>
    public AttendedResult Run(CancellationToken cancellation)
    {
        _status("Kopiowanie automatyzacji...");
        try
        {
            // The copy comes first so that the hash below is taken from the fresh manifests in
            // WorkDirectory, not from the source.
            SyncSource();
        }
        catch (Exception ex)
        {
            return new AttendedResult(false, AttendedPhase.Prepare, -1, WorkDirectory,
                "Nie udało się skopiować automatyzacji: " + ex.Message);
        }
        var hash = ManifestHash();
        var envUpToDate = !ForceEnvironment
                          && File.Exists(Path.Combine(WorkDirectory, EnvHashFile))
                          && File.ReadAllText(Path.Combine(WorkDirectory, EnvHashFile)).Trim() == hash;
        // A conda-meta folder means an environment was built in place inside the work directory;
        // only then must it be wiped before rebuilding.
        if (!envUpToDate
            && Directory.Exists(Path.Combine(WorkDirectory, "conda-meta")))
        {
            _status("Zależności automatyzacji się zmieniły - usuwanie starego środowiska...");
            try
            {
                // The wipe also removes .attended-files, so SyncSource copies everything again and
                // the hash is recomputed from that copy.
                ClearWorkDirectory();
                SyncSource();
            }
            catch (Exception ex)
            {
                return new AttendedResult(false, AttendedPhase.Prepare, -1, WorkDirectory,
                    "Nie udało się usunąć starego środowiska automatyzacji: " + ex.Message
                    + " Zamknij programy, które mogą go używać, i spróbuj ponownie.");
            }
            hash = ManifestHash();
        }

        // This manager serves init, cache preparation and env; the run uses a separate instance,
        // which gets no USERPROFILE override.
        var cli = new EvvaDorCliManager("", WorkDirectory);
        // With a separate root, evvador-cli sees ToolsHome as USERPROFILE, so its state stays
        // under the work root.
        if (UsesSeparateHome)
        {
            Directory.CreateDirectory(ToolsHome);
            cli.ExtraEnvironment["USERPROFILE"] = ToolsHome;
        }
        // Without the CLI executable there is nothing to run, so the run fails with
        // ProcessManager.ExecutableMissingExitCode before any phase starts.
        if (!File.Exists(cli.EvvaDorPath))
            return new AttendedResult(false, AttendedPhase.Prepare, ProcessManager.ExecutableMissingExitCode, WorkDirectory,
                $"Brak {cli.EvvaDorPath}.");

        var markerPath = Path.Combine(ToolsHome, InitDoneFile);
        if (!File.Exists(markerPath))
        {
            // Each cancellation check reports the phase that would have started next.
            if (cancellation.IsCancellationRequested)
                return Cancelled(AttendedPhase.Init);
            _status("Przygotowanie evvador-cli (init, tylko za pierwszym razem)...");
            var initCode = cli.WithInit().RunEvvaDorInCMD(LogPath(InitLogName));
            if (initCode != 0)
                return Failed(AttendedPhase.Init, initCode, "evvador-cli init");
            // The marker is written only after init exits with 0, so a failed init is retried on
            // the next run.
            File.WriteAllText(markerPath, DateTime.Now.ToString("o"));
        }

        if (cancellation.IsCancellationRequested)
            return Cancelled(AttendedPhase.Env);
        // PrepareFromCache returns null when the cache is disabled; a NotUsed outcome also falls
        // through to the hash-based env path below.
        var prepared = ForceEnvironment ? null : PrepareFromCache(cli);
        // A non-empty prefix is passed to the run and switches on the pip and bytecode variables
        // and the post-run cache check.
        var prefix = prepared?.EnvironmentPrefix ?? string.Empty;
        if (prepared is { Outcome: EnvironmentCacheOutcome.Failed })
            return Failed(AttendedPhase.Env, prepared.ReturnCode, "evvador-cli env");
        if (prepared is { Outcome: EnvironmentCacheOutcome.Used })
        {
            // The hash is recorded only when no prefix is returned, meaning the environment was
            // copied into WorkDirectory itself.
            if (prefix.Length == 0)
                File.WriteAllText(Path.Combine(WorkDirectory, EnvHashFile), hash);
            _status(prepared.Hit
                ? "Środowisko automatyzacji z cache - pomijam env."
                : "Środowisko automatyzacji zbudowane do cache.");
        }
        else if (!envUpToDate)
        {
            if (cancellation.IsCancellationRequested)
                return Cancelled(AttendedPhase.Env);
            _status("Budowanie środowiska automatyzacji (env) - pierwszy raz może potrwać kilka minut...");
            var envCode = cli.WithEnvFromDirectory(WorkDirectory)
                             .RunEvvaDorInCMD(LogPath(EnvLogName));
            if (envCode != 0)
                return Failed(AttendedPhase.Env, envCode, "evvador-cli env");
            // Stored only after env exits with 0, so a failed build makes the next run try again.
            File.WriteAllText(Path.Combine(WorkDirectory, EnvHashFile), hash);
        }
        else
            _status("Środowisko automatyzacji jest aktualne - pomijam env.");

        if (cancellation.IsCancellationRequested)
            return Cancelled(AttendedPhase.Run);
        _status("Automatyzacja działa...");
        var runCli = new EvvaDorCliManager("", WorkDirectory);
        if (prefix.Length > 0)
        {
            // PIP_REQUIRE_VIRTUALENV makes pip refuse installs outside a virtual environment and
            // PYTHONDONTWRITEBYTECODE stops .pyc files being written, so the run writes less into
            // the prepared environment.
            runCli.ExtraEnvironment["PIP_REQUIRE_VIRTUALENV"] = "true";
            runCli.ExtraEnvironment["PYTHONDONTWRITEBYTECODE"] = "1";
        }
        var runCode = runCli.WithRun(WorkDirectory, RunId, prefix)
                            .RunEvvaDorInCMD(LogPath(RunLogName));
        // The cache check runs before the run's exit code is looked at, so it happens after failed
        // runs too.
        if (prefix.Length > 0 && prepared?.Key is not null)
        {
            try
            {
                // Trimming the trailing backslash makes GetDirectoryName return the parent; for
                // example, a prefix of C:\cache\abc\ gives a cache root of C:\cache.
                new EnvironmentCache(Path.GetDirectoryName(prefix.TrimEnd('\\'))!)
                    .CheckUnchangedAfterRun(prepared.Key, LogPath(RunLogName));
            }
            catch { /* nie przerywamy automatyzacji dla utrzymania cache */ }
        }
        if (runCode != 0)
            return Failed(AttendedPhase.Run, runCode, "automatyzacja");

        // The duration counts from construction, not from the start of Run, and is rounded to
        // whole seconds.
        return new AttendedResult(true, AttendedPhase.Run, 0, WorkDirectory,
            $"Automatyzacja zakończyła się poprawnie ({(DateTime.Now - _startedAt).TotalSeconds:F0} s).");
    }

    public string LogPath(string name) => Path.Combine(WorkDirectory, "logs", name);

    /// <summary>
    /// Returns null only when the cache is disabled; any exception becomes a NotUsed result, so Run
    /// falls back to the env command instead of failing.
    /// </summary>
    private EnvironmentCacheResult? PrepareFromCache(EvvaDorCliManager cli)
    {
        if (!EnvironmentCache.IsEnabled())
            return null;
        EnvironmentCacheResult result;
        try
        {
            var cache = new EnvironmentCache(EnvironmentCache.DefaultRoot());
            _status("Szukanie środowiska automatyzacji w cache...");
            // A shared live environment is requested only if it is preferred and this CLI accepts
            // --env-prefix.
            var useSharedLive = EnvironmentCache.PrefersShared()
                && cli.SupportsRunOption("--env-prefix");
            // Stages other than Building and WaitingForOtherBuild are reported as copying from the
            // cache.
            result = cache.Prepare(WorkDirectory, cli, LogPath(EnvLogName), useSharedLive,
                stage => _status(stage switch
                {
                    EnvironmentCacheStage.Building =>
                        "Brak środowiska w cache - budowanie (env), pierwszy raz może potrwać kilka minut...",
                    EnvironmentCacheStage.WaitingForOtherBuild =>
                        "To samo środowisko buduje inna automatyzacja - czekam na nie...",
                    _ => "Kopiowanie środowiska z cache do folderu automatyzacji..."
                }));
        }
        catch (Exception ex)
        {
            result = EnvironmentCacheResult.NotUsed("unexpected error: " + ex.Message);
        }

        var environmentLog = LogPath(EnvLogName);
        // The outcome and reason, plus the key when there is one, go into the env log, at Error
        // level only for a Failed outcome.
        LoggingUtils.Log(environmentLog,
            $"[ENV CACHE] {result.Outcome} ({result.Reason}{(result.Key is null ? "" : ", key " + result.Key)})",
            logLevel: result.Outcome == EnvironmentCacheOutcome.Failed ? LogLevel.Error : LogLevel.Information);
        return result;
    }

    /// <summary>
    /// Zabija tylko własne procesy evvador-cli (rodzic = ten setup), razem z ich potomkami.
    /// </summary>
    public void Stop()
    {
        var mine = Environment.ProcessId;
        foreach (var process in Process.GetProcessesByName("evvador-cli"))
        {
            using (process)
            {
                try
                {
                    // Both filters must hold: the process started no earlier than this runner and
                    // its parent is this process; the whole tree under it is then killed.
                    // Processes that have already exited, or that cannot be queried, throw and are
                    // skipped.
                    if (process.StartTime >= _startedAt && ParentProcessId(process) == mine)
                        process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // proces mógł zdążyć zakończyć się sam
                }
            }
        }
    }

    /// <summary>
    /// Mirrors the record filled by NtQueryInformationProcess for information class 0
    /// (ProcessBasicInformation); the nint fields follow pointer width, so the size matches on 32-
    /// and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_BASIC_INFORMATION
    {
        public nint Reserved1;
        public nint PebBaseAddress;
        public nint Reserved2_0;
        public nint Reserved2_1;
        public nint UniqueProcessId;
        public nint InheritedFromUniqueProcessId;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(nint processHandle, int processInformationClass,
                                                        ref PROCESS_BASIC_INFORMATION processInformation,
                                                        int processInformationLength, out int returnLength);

    /// <summary>
    /// A nonzero NTSTATUS gives -1, which never matches a real process id, so Stop leaves that
    /// process alone.
    /// </summary>
    private static int ParentProcessId(Process process)
    {
        var info = new PROCESS_BASIC_INFORMATION();
        return NtQueryInformationProcess(process.Handle, 0, ref info,
                   Marshal.SizeOf(info), out _) == 0
            ? info.InheritedFromUniqueProcessId.ToInt32()
            : -1;
    }

    /// <summary>
    /// The two sentinel codes get readable reasons and any other code is shown as a number; for
    /// example, env exiting with 3 gives "evvador-cli env: błąd (kod 3). Szczegóły w logu."
    /// </summary>
    private AttendedResult Failed(AttendedPhase phase, int exitCode, string what)
    {
        var why = exitCode switch
        {
            ProcessManager.ExecutableMissingExitCode => "brak evvador-cli.exe",
            ProcessManager.TimeoutExitCode => "przekroczono limit czasu",
            _ => $"kod {exitCode}"
        };
        return new AttendedResult(false, phase, exitCode, WorkDirectory, $"{what}: błąd ({why}). Szczegóły w logu.");
    }

    private AttendedResult Cancelled(AttendedPhase phase) =>
        new(false, phase, -1, WorkDirectory, "Zatrzymano.");

    /// <summary>
    /// Copies every file with overwrite and no timestamp check, and records the relative paths in
    /// .attended-files so that files later removed from the source can be deleted here. Files the
    /// run created in WorkDirectory that were never copied stay, except under output.
    /// </summary>
    private void SyncSource()
    {
        Directory.CreateDirectory(WorkDirectory);
        Directory.CreateDirectory(Path.Combine(WorkDirectory, "logs"));
        // File.Delete does not throw for a missing file, and the logs folder was created just
        // above.
        foreach (var name in new[] { InitLogName, EnvLogName, RunLogName })
            File.Delete(LogPath(name));

        var remembered = Path.Combine(WorkDirectory, ".attended-files");
        // Case-insensitive sets match Windows path semantics, so "Main.py" and "main.py" count as
        // one file.
        var previous = File.Exists(remembered)
            ? new HashSet<string>(File.ReadAllLines(remembered), StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var source in Directory.EnumerateFiles(_sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(_sourceDirectory, source);
            var first = relative.Split(Path.DirectorySeparatorChar)[0];
            if (IgnoredSourceDirs.Contains(first, StringComparer.OrdinalIgnoreCase))
                continue;
            var target = Path.Combine(WorkDirectory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, overwrite: true);
            current.Add(relative);
        }

        // co zniknęło z folderu automatyzacji, nie może zostać w drodze do wykonania
        foreach (var stale in previous.Except(current))
        {
            var path = Path.Combine(WorkDirectory, stale);
            // Only stale files are removed; directories they leave empty stay.
            if (File.Exists(path))
                File.Delete(path);
        }

        // Output is removed on every sync so that results left in it come only from the coming
        // run.
        var output = Path.Combine(WorkDirectory, "output");
        if (Directory.Exists(output))
            Directory.Delete(output, recursive: true);

        // Written after the copy loop, so if copying throws part-way the previous list is kept.
        File.WriteAllLines(remembered, current.OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
        File.WriteAllText(Path.Combine(WorkDirectory, ".attended-source"), _sourceDirectory);
    }

    /// <summary>
    /// Usuwa z katalogu roboczego wszystko poza folderem logów.
    /// </summary>
    private void ClearWorkDirectory()
    {
        foreach (var directory in Directory.EnumerateDirectories(WorkDirectory))
        {
            if (!string.Equals(Path.GetFileName(directory), "logs", StringComparison.OrdinalIgnoreCase))
                Directory.Delete(directory, recursive: true);
        }
        foreach (var file in Directory.EnumerateFiles(WorkDirectory))
        {
            // File.Delete throws on read-only files, so attributes are reset first; this applies
            // only to top-level files, because directories are deleted recursively above.
            File.SetAttributes(file, FileAttributes.Normal);
            File.Delete(file);
        }
    }

    /// <summary>
    /// Each manifest contributes its name, a newline, its contents and a newline, in ManifestFiles
    /// order. A change in any one of them, or a file appearing, changes the uppercase hex digest.
    /// </summary>
    private string ManifestHash()
    {
        var buffer = new StringBuilder();
        foreach (var name in ManifestFiles)
        {
            var file = Path.Combine(WorkDirectory, name);
            buffer.Append(name).Append('\n');
            if (File.Exists(file))
                buffer.Append(File.ReadAllText(file));
            buffer.Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(buffer.ToString())));
    }

    private static string SafeName(string sourceDirectory)
    {
        // Starts from the folder's last segment, with characters that are invalid in file names
        // replaced by '_'.
        var name = new DirectoryInfo(sourceDirectory).Name;
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');
        // dwie automatyzacje o takiej samej nazwie katalogu (np. MainFile.py w dwóch folderach)
        // nie mogą dzielić WorkDirectory
        var suffix = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sourceDirectory.ToLowerInvariant())))[..8];
        return name + "-" + suffix.ToLowerInvariant();
    }
}
