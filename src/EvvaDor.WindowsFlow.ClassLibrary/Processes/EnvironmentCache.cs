using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Logging;
using static EvvaDor.WindowsFlow.ClassLibrary.Utils;

namespace EvvaDor.WindowsFlow.ClassLibrary.Processes;

/// <summary>
/// Shared cache of Python environments for robots.
/// An entry is built once through the CLI from the robot's declared dependencies and is then
/// cloned into, or shared with, every robot that declares the same environment.
/// </summary>
public sealed class EnvironmentCache
{
    /// <summary>
    /// CLI digests keyed by path, size and write time; guarded by its own lock because runs can
    /// prepare environments concurrently.
    /// </summary>
    private static readonly Dictionary<string, string> FingerprintsByFile = new();

    internal const string EntrypointFileName = "envcache_entrypoint.py";

    private const string MarkerExtension = ".json";
    private const string LockExtension = ".lock";

    /// <summary>Where pruned entries are parked until they can be deleted.</summary>
    private const string TrashFolderName = ".trash";

    private readonly ProcessManager _processManager = new();

    public string Root { get; }

    public EnvironmentCache(string root)
    {
        Root = Path.GetFullPath(root);
    }

    /// <summary>
    /// The cache location: the <c>EnvCacheFolder</c> setting, else an <c>envcache</c> folder
    /// inside the destination folder.
    /// </summary>
    public static string DefaultRoot()
    {
        string configured = InstallationSettings.EnvCacheFolder;
        return !string.IsNullOrWhiteSpace(configured)
            ? configured
            : Path.Combine(InstallationSettings.DestinationFolder, "envcache");
    }

    /// <summary>
    /// Whether the run can go straight onto the shared entry instead of cloning it.
    /// True unless <c>EnvCacheMode</c> is <c>clone</c>; also true when the setting cannot be read.
    /// </summary>
    public static bool PrefersShared()
    {
        try
        {
            return !string.Equals(
                InstallationSettings.EnvCacheMode, "clone", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>Whether the cache is switched on. Absent settings or a read failure mean "off".</summary>
    public static bool IsEnabled()
    {
        try
        {
            return InstallationSettings.EnvCacheEnabled;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Makes the robot's Python environment available without downloading anything.
    /// On a cache hit the robot directory receives a conda environment cloned from the shared entry.
    /// On a miss the entry is built through the CLI first and then cloned.
    /// </summary>
    public EnvironmentCacheResult Prepare(string robotDirectory, EvvaDorCliManager cli, string logPath,
        bool shared = false, Action<EnvironmentCacheStage>? progress = null)
    {
        void Log(string message, LogLevel level = LogLevel.Information) =>
            LoggingUtils.Log(logPath, "[ENV CACHE] " + message, null, level);

        robotDirectory = Path.GetFullPath(robotDirectory);
        // A robot that already has a conda environment keeps it; shared mode skips this because
        // the robot folder is never written to.
        if (!shared && Directory.Exists(Path.Combine(robotDirectory, "conda-meta")))
            return EnvironmentCacheResult.NotUsed("the robot directory already contains a conda environment");

        EnvironmentSpec? spec = EnvironmentSpec.TryRead(robotDirectory, out string specError);
        if (spec is null)
            return EnvironmentCacheResult.NotUsed(specError);

        string condaPath = CondaPath(cli);
        // Shared mode never runs conda itself, so a missing conda only matters when a clone is
        // needed.
        if (!shared && !File.Exists(condaPath))
            return EnvironmentCacheResult.NotUsed("conda not found at " + condaPath);

        // The CLI fingerprint is part of the key, so installing a different CLI build makes every
        // existing entry a miss.
        string key = spec.Key(CliFingerprint(cli.EvvaDorPath));
        string entryDirectory = Path.Combine(Root, key);

        Log($"Spec: {spec.Kind} from {spec.SourceFile}{(spec.PythonVersion != null ? ", python " + spec.PythonVersion : "")}");
        Log("Key: " + key);
        Log("Entry: " + entryDirectory);

        bool hit;
        try
        {
            Directory.CreateDirectory(Root);

            // This first check is lock-free; EnsureBuilt checks again under the lock before
            // building.
            hit = IsPublished(key, out string reason);
            if (!hit)
            {
                Log("Miss: " + reason);
                var built = EnsureBuilt(spec, key, cli, logPath, Log, progress);
                // Null from EnsureBuilt means the entry is now published, so execution falls
                // through to share or clone it.
                if (built is not null)
                    return built;
            }
            else
            {
                Log("Hit: verified entry found, building is skipped");
            }
        }
        catch (Exception cacheError) when (cacheError is IOException or UnauthorizedAccessException)
        {
            return EnvironmentCacheResult.NotUsed("cache folder is not usable: " + cacheError.Message);
        }

        if (shared)
        {
            Log("Shared: the robot runs directly on " + entryDirectory + " (no copy)");
            return EnvironmentCacheResult.Used(hit, key, entryDirectory);
        }

        progress?.Invoke(EnvironmentCacheStage.Cloning);
        Log("Cloning " + entryDirectory + " into " + robotDirectory);
        var watch = Stopwatch.StartNew();
        int cloneExitCode = _processManager.StartProcess(condaPath,
            $"create --yes --quiet -p \"{robotDirectory}\" --clone \"{entryDirectory}\"",
            logPath, robotDirectory, cli.TimeoutMinutes, pathPrefix: "", environmentOverrides: CondaEnvironment(cli));
        Log($"Clone finished with code {cloneExitCode} in {watch.Elapsed.TotalSeconds:F0} s");

        // A zero exit code is not enough: the clone must also start Python and report the robot
        // directory as its prefix.
        string? cloneError = cloneExitCode == 0 ? VerifyClone(robotDirectory, logPath) : $"conda create --clone returned {cloneExitCode}";
        if (cloneError is not null)
        {
            Log("Clone unusable (" + cloneError + ") - removing conda-meta so the regular build can take over", LogLevel.Warning);
            // Without conda-meta, the next run no longer sees a conda environment at the start of
            // Prepare and will rebuild normally.
            TryDelete(Path.Combine(robotDirectory, "conda-meta"));
            return EnvironmentCacheResult.NotUsed(cloneError);
        }

        return EnvironmentCacheResult.Used(hit, key);
    }

    /// <summary>
    /// Builds the entry through the CLI and publishes it atomically.
    /// Returns null on success, a result describing the problem otherwise.
    /// </summary>
    private EnvironmentCacheResult? EnsureBuilt(
        EnvironmentSpec spec, string key, EvvaDorCliManager cli, string logPath,
        Action<string, LogLevel> log, Action<EnvironmentCacheStage>? progress)
    {
        // A timeout of zero or less falls back to a 60 minute wait for another build.
        TimeSpan lockWait = TimeSpan.FromMinutes(cli.TimeoutMinutes > 0 ? cli.TimeoutMinutes : 60);
        using FileStream? heldLock = AcquireLock(Path.Combine(Root, key + LockExtension), lockWait, log,
            () => progress?.Invoke(EnvironmentCacheStage.WaitingForOtherBuild));
        if (heldLock is null)
            return EnvironmentCacheResult.NotUsed($"another build of {key} did not finish within {lockWait.TotalMinutes:F0} min");

        // Another run may have published the entry while this one waited for the lock, so check
        // again before rebuilding.
        if (IsPublished(key, out _))
        {
            log("Entry was published by a concurrent run while waiting", LogLevel.Information);
            return null;
        }

        string entryDirectory = Path.Combine(Root, key);
        // Clears whatever a crashed or failed earlier build left behind before writing the new
        // files.
        DiscardEntry(key);
        Directory.CreateDirectory(entryDirectory);

        string manifestPath = Path.Combine(entryDirectory, EnvironmentSpec.ManifestFileName);
        string dependencyFilePath = Path.Combine(entryDirectory, spec.DependencyFileName);
        string entrypointPath = Path.Combine(entryDirectory, EntrypointFileName);

        File.WriteAllText(manifestPath, spec.BuildManifest(EntrypointFileName));
        File.WriteAllText(dependencyFilePath, spec.DependencyContent);
        // The generated manifest needs an entrypoint file to exist; an empty one is enough because
        // only the environment is built.
        File.WriteAllText(entrypointPath, string.Empty);
        progress?.Invoke(EnvironmentCacheStage.Building);

        log($"Building entry with evvador-cli env --path {entryDirectory}", LogLevel.Information);
        var watch = Stopwatch.StartNew();
        var builder = new EvvaDorCliManager(cli.EvvaDorPath, entryDirectory)
            .WithTimeoutMinutes(cli.TimeoutMinutes);
        foreach ((string name, string value) in cli.ExtraEnvironment)
            builder.ExtraEnvironment[name] = value;
        // Asks conda to copy files rather than link them, so clones and shared runs do not share
        // files with the package cache.
        builder.ExtraEnvironment["CONDA_ALWAYS_COPY"] = "true";
        int exitCode = builder.WithEnvFromDirectory(entryDirectory).RunEvvaDorInCMD(logPath);
        log($"Build finished with code {exitCode} in {watch.Elapsed.TotalMinutes:F1} min",
            exitCode == 0 ? LogLevel.Information : LogLevel.Error);
        if (exitCode != 0)
        {
            DiscardEntry(key);
            return EnvironmentCacheResult.Failed(exitCode, key);
        }

        // The build inputs are removed before fingerprinting so the stored fingerprint covers only
        // the environment itself.
        File.Delete(manifestPath);
        File.Delete(dependencyFilePath);
        File.Delete(entrypointPath);
        if (!File.Exists(Path.Combine(entryDirectory, "python.exe")))
        {
            DiscardEntry(key);
            return EnvironmentCacheResult.NotUsed("evvador-cli env succeeded but the entry has no python.exe");
        }

        var marker = new EnvironmentCacheMarker
        {
            Format = EnvironmentSpec.FormatVersion,
            Key = key,
            Kind = spec.Kind.ToString(),
            PythonVersion = spec.PythonVersion,
            DependencySha256 = EnvironmentSpec.Sha256Hex(spec.DependencyContent),
            Dependencies = spec.DependencyContent,
            Fingerprint = Fingerprint(entryDirectory),
            CreatedAt = DateTimeOffset.Now,
            CreatedBy = Environment.UserName,
            MachineName = Environment.MachineName,
        };
        string markerPath = MarkerPath(key);
        // The marker is written to a unique temporary name and then moved over the final name, so
        // readers never see a half-written marker.
        string markerTemporaryPath = markerPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(markerTemporaryPath, JsonSerializer.Serialize(marker, new JsonSerializerOptions { WriteIndented = true }));
        // Publishing happens here: the marker only appears after a successful build and
        // fingerprint.
        File.Move(markerTemporaryPath, markerPath, overwrite: true);
        log("Entry published (" + marker.Fingerprint + ")", LogLevel.Information);
        return null;
    }

    /// <summary>
    /// Re-checks the shared entry after the run that used it.
    /// Returns null when the entry still matches its build, otherwise a description of what changed -
    /// the entry is then removed so the next run rebuilds it from the declared dependencies.
    /// </summary>
    public string? CheckUnchangedAfterRun(string key, string logPath)
    {
        if (IsPublished(key, out string reason))
            return null;
        LoggingUtils.Log(logPath, $"[ENV CACHE] Entry {key} is no longer valid after the run ({reason}) - discarding it", null, LogLevel.Warning);
        string lockPath = Path.Combine(Root, key + LockExtension);
        using FileStream? heldLock = AcquireLock(lockPath, TimeSpan.FromMinutes(5), (_, _) => { });
        // Re-checked under the lock, because another run may already have rebuilt and republished
        // the entry.
        if (heldLock is not null && !IsPublished(key, out _))
        {
            try
            {
                DiscardEntry(key);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // If the folder cannot be moved, deleting the marker alone is enough to make the
                // next run treat the entry as a miss.
                TryDelete(MarkerPath(key));
            }
        }
        return reason;
    }

    // ---------------------------------------------------------------- integrity

    internal bool IsPublished(string key, out string reason)
    {
        string markerPath = MarkerPath(key);
        if (!File.Exists(markerPath))
        {
            reason = "no entry";
            return false;
        }

        EnvironmentCacheMarker? marker;
        try
        {
            marker = JsonSerializer.Deserialize<EnvironmentCacheMarker>(File.ReadAllText(markerPath));
        }
        catch (JsonException)
        {
            reason = "marker is unreadable";
            return false;
        }

        string entryDirectory = Path.Combine(Root, key);
        // A marker from another format version, or written for another key, is never trusted.
        if (marker is null || marker.Format != EnvironmentSpec.FormatVersion || marker.Key != key)
            reason = "marker does not match the key";
        else if (!File.Exists(Path.Combine(entryDirectory, "python.exe")))
            reason = "entry has no python.exe";
        else if (Fingerprint(entryDirectory) != marker.Fingerprint)
            reason = "entry content changed since it was built";
        else
        {
            reason = string.Empty;
            return true;
        }
        return false;
    }

    /// <summary>Deterministic digest of every file in an entry, so a robot that installs a package shows up as a change.</summary>
    internal static string Fingerprint(string directory)
    {
        // Compiled Python files are skipped, because running code rewrites them without any change
        // to the installed packages.
        List<(string RelativePath, long Length)> files = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}__pycache__{Path.DirectorySeparatorChar}") &&
                           !path.EndsWith(".pyc", StringComparison.OrdinalIgnoreCase))
            .Select(path => (
                RelativePath: Path.GetRelativePath(directory, path).ToLowerInvariant(),
                Length: new FileInfo(path).Length))
            .OrderBy(file => file.RelativePath, StringComparer.Ordinal)
            .ToList();

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long totalBytes = 0;
        foreach (var file in files)
        {
            // Only relative path and length are hashed, not file content; a same-size edit in
            // place keeps the fingerprint.
            hash.AppendData(Encoding.UTF8.GetBytes($"{file.RelativePath}\t{file.Length}\n"));
            totalBytes += file.Length;
        }
        return $"{files.Count} files, {totalBytes} bytes, sha256:{Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant()}";
    }

    // ------------------------------------------------------------ build helpers

    private string? VerifyClone(string robotDirectory, string logPath)
    {
        string pythonPath = Path.Combine(robotDirectory, "python.exe");
        if (!File.Exists(pythonPath))
            return "clone has no python.exe";

        const string resultFile = "envcache_prefix.txt";
        string prefixFile = Path.Combine(robotDirectory, resultFile);
        try
        {
            // Python writes sys.prefix to a file, which proves the clone runs and reveals which
            // prefix it resolves to.
            int exitCode = _processManager.StartProcess(pythonPath,
                "-c \"import sys; open(sys.argv[1], 'w', encoding='utf-8').write(sys.prefix)\" \"" + prefixFile + "\"",
                logPath, robotDirectory, timeoutMinutes: 2, pathPrefix: "");
            if (exitCode != 0 || !File.Exists(prefixFile))
                return $"clone python did not start (code {exitCode})";

            string prefix = File.ReadAllText(prefixFile).Trim();
            // A clone still pointing at the shared entry's prefix would write into the shared
            // entry, so it is rejected.
            return string.Equals(Path.GetFullPath(prefix).TrimEnd('\\'), robotDirectory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                ? null
                : "clone python reports prefix " + prefix;
        }
        finally
        {
            TryDelete(prefixFile);
        }
    }

    /// <summary>Tries to take an exclusive lock on the key, waiting while another run holds it.</summary>
    private static FileStream? AcquireLock(string lockPath, TimeSpan wait, Action<string, LogLevel> log, Action? waiting = null)
    {
        DateTime deadline = DateTime.UtcNow + wait;
        bool announced = false;
        while (true)
        {
            try
            {
                // FileShare.None makes the open fail while another process holds the file; the
                // open stream is the lock itself.
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                if (!announced)
                {
                    log("Another run is building this entry - waiting for it", LogLevel.Information);
                    waiting?.Invoke();
                    announced = true;
                }
                Thread.Sleep(TimeSpan.FromSeconds(2));
            }
            catch (IOException)
            {
                return null;
            }
        }
    }

    /// <summary>Removes a key's marker and entry folder, moving the folder aside before deleting it.</summary>
    private void DiscardEntry(string key)
    {
        // The marker goes first, so the entry counts as unpublished even if removing the folder
        // fails.
        TryDelete(MarkerPath(key));
        string entryDirectory = Path.Combine(Root, key);
        if (!Directory.Exists(entryDirectory))
            return;

        string trashDirectory = Path.Combine(Root, TrashFolderName, key + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.GetDirectoryName(trashDirectory)!);
        // The move frees the key's folder name at once; a delete that fails later only leaves a
        // leftover under the trash folder.
        Directory.Move(entryDirectory, trashDirectory);
        TryDelete(trashDirectory);
    }

    private string MarkerPath(string key) => Path.Combine(Root, key + MarkerExtension);

    // ---------------------------------------------------------------- tooling

    private static string CondaPath(EvvaDorCliManager cli) =>
        Path.Combine(
            cli.ExtraEnvironment.TryGetValue("USERPROFILE", out string? userProfile) && !string.IsNullOrWhiteSpace(userProfile)
                ? userProfile
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "miniconda3", "Scripts", "conda.exe");

    private static IReadOnlyDictionary<string, string> CondaEnvironment(EvvaDorCliManager cli) =>
        new Dictionary<string, string>(cli.ExtraEnvironment);

    /// <summary>
    /// Identifies the installed CLI, so a new release builds into a new key.
    /// The digest is cached per path, size and modification time.
    /// </summary>
    internal static string CliFingerprint(string cliPath)
    {
        var info = new FileInfo(cliPath);
        string cacheKey = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        lock (FingerprintsByFile)
        {
            if (FingerprintsByFile.TryGetValue(cacheKey, out string? cached))
                return cached;

            using FileStream stream = info.OpenRead();
            // The first 16 hex characters (64 bits) of the SHA-256 are kept; they are enough to
            // tell CLI builds apart inside the key.
            string fingerprint = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant()[..16];
            return FingerprintsByFile[cacheKey] = fingerprint;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
            else if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Removal problems are not fatal - the entry is simply verified again later.
        }
    }
}

/// <summary>What happened with the cache for one robot run.</summary>
public sealed class EnvironmentCacheResult
{
    public EnvironmentCacheOutcome Outcome { get; private init; }
    public string Reason { get; private init; } = string.Empty;
    public bool Hit { get; private init; }
    public string? Key { get; private init; }
    /// <summary>The entry a robot is run on directly (shared mode). Null when the run got a clone.</summary>
    public string? EnvironmentPrefix { get; private init; }

    /// <summary>The CLI build's exit code when <see cref="Outcome"/> is <see cref="EnvironmentCacheOutcome.Failed"/>.</summary>
    public int ReturnCode { get; private init; }

    public static EnvironmentCacheResult Used(bool hit, string key, string? environmentPrefix = null) => new()
    {
        Outcome = EnvironmentCacheOutcome.Used,
        Hit = hit,
        Key = key,
        EnvironmentPrefix = environmentPrefix,
        Reason = (hit ? "cache hit" : "built into cache") + (environmentPrefix != null ? ", shared" : ", cloned"),
    };

    public static EnvironmentCacheResult NotUsed(string reason) => new()
    {
        Outcome = EnvironmentCacheOutcome.NotUsed,
        Reason = reason,
    };

    public static EnvironmentCacheResult Failed(int returnCode, string key) => new()
    {
        Outcome = EnvironmentCacheOutcome.Failed,
        ReturnCode = returnCode,
        Key = key,
        Reason = "evvador-cli env failed",
    };
}
