/*
 * Records and rebuilds the outcome of robot runs stored as robot_* folders under roboty\. A run
 * writes result.json through RunResultFile.TryWrite. RunHistory.Load later walks the account
 * folders and builds one RunRecord per run folder from that file, process.json and the start
 * marker. When no result exists, it infers an outcome from the logs, the runner's liveness and
 * file ages. ExportLogs zips a chosen subset of one run folder's files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using EvvaDor.WindowsFlow.ClassLibrary.Model;
using EvvaDor.WindowsFlow.ClassLibrary.Processes;

namespace EvvaDor.WindowsFlow.ClassLibrary;

/// <summary>
/// The outcome a robot run records in its folder, read back by RunHistory.
/// </summary>
public sealed class RunResultFile
{
    /// <summary>Beside the other files of the run in the robot folder.</summary>
    public const string FileName = "result.json";

    /// <summary>The wire name of the task status.</summary>
    public string Status { get; set; } = string.Empty;
    public string? Stage { get; set; }
    public string? Description { get; set; }
    public DateTimeOffset FinishedAt { get; set; }
    public int? WindowsSessionId { get; set; }
    public string WrittenBy { get; set; } = string.Empty;

    /// <summary>
    /// No naming policy is set, so the JSON keys are the property names as declared, and TryRead's
    /// default case-sensitive deserialization expects exactly those keys.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true };

    /// <summary>Best-effort: an outcome that cannot be persisted must not be able to fail the
    /// record that produced it.</summary>
    public static void TryWrite(string robotPath, TaskObjectStatus status, ProcessStage? stage, string description, string writtenBy, int? windowsSessionId)
    {
        try
        {
            var result = new RunResultFile
            {
                Status = TaskObjectStatusConverter.ToWireName(status),
                Stage = stage?.ToString(),
                Description = description,
                FinishedAt = DateTimeOffset.Now,
                WrittenBy = writtenBy,
                WindowsSessionId = windowsSessionId,
            };
            // This overwrites any earlier result.json, so the last call for a run decides its
            // recorded outcome. Every failure, including a missing folder, is swallowed.
            File.WriteAllText(Path.Combine(robotPath, FileName), JsonSerializer.Serialize(result, Options));
        }
        catch
        {
        }
    }

    public static RunResultFile? TryRead(string robotPath)
    {
        try
        {
            var file = Path.Combine(robotPath, FileName);
            // A missing file, unreadable text or invalid JSON all give null, which makes
            // RunHistory fall back to inference.
            return File.Exists(file) ? JsonSerializer.Deserialize<RunResultFile>(File.ReadAllText(file)) : null;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// One robot run, as found on disk under [destinationFolder]\roboty\[account]\robot_[id].
/// </summary>
public sealed class RunRecord
{
    public string ProcessId { get; init; } = string.Empty;
    public string RobotAccount { get; init; } = string.Empty;
    public string? ExecutionId { get; init; }
    public string? ScenarioId { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? FinishedAt { get; init; }
    public RunOutcome Outcome { get; init; }
    public string? Stage { get; init; }
    public string? Description { get; init; }
    public int? WindowsSessionId { get; init; }
    public string Folder { get; init; } = string.Empty;

    /// <summary>
    /// This is null while the run has no finish time, that is, while it is inferred as still
    /// running.
    /// </summary>
    public TimeSpan? Duration => FinishedAt.HasValue ? FinishedAt.Value - StartedAt : null;

    /// <summary>The first of execution.log, logs.txt and the process task log that exists.</summary>
    public string? MainLogPath
    {
        get
        {
            // The order sets the preference: execution.log wins over logs.txt, which wins over the
            // process task log.
            foreach (var name in new[] { ExecutionLog.FileName, "logs.txt", "EvvaDor_ProcessTaskLog.txt" })
            {
                var candidate = Path.Combine(Folder, name);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }
    }
}

public static class RunHistory
{
    /// <summary>
    /// Every run found under roboty\, newest first, at most limit of them.
    /// </summary>
    public static List<RunRecord> Load(string destinationFolder, int limit = 500)
    {
        var records = new List<RunRecord>();
        // Without a roboty folder the list comes back empty instead of the call throwing.
        var roboty = Path.Combine(destinationFolder, "roboty");
        if (!Directory.Exists(roboty))
        {
            return records;
        }

        foreach (var accountFolder in SafeDirectories(roboty))
        {
            // Runs directly under the account are labelled with the account folder name alone.
            AddRuns(records, accountFolder, Path.GetFileName(accountFolder));

            // Runs may also lie one level deeper, under a non-robot subfolder of the account.
            foreach (var nested in SafeDirectories(accountFolder))
            {
                var name = Path.GetFileName(nested);
                // robot_* folders at this level are runs already picked up by the AddRuns call
                // above, so only other subfolders are searched, and only one level deep. Their
                // runs are labelled "account\sub".
                if (!name.StartsWith("robot_", StringComparison.OrdinalIgnoreCase))
                {
                    AddRuns(records, nested, $"{Path.GetFileName(accountFolder)}\\{name}");
                }
            }
        }

        // Sorting and the limit apply after every folder has been read, so limit caps the result,
        // not the disk scan. Runs with equal StartedAt keep their discovery order, since
        // OrderByDescending is stable.
        return records.OrderByDescending(r => r.StartedAt).Take(limit).ToList();
    }

    private static void AddRuns(List<RunRecord> records, string accountFolder, string robotAccount)
    {
        foreach (var runFolder in SafeDirectories(accountFolder, "robot_*"))
        {
            var record = TryRead(runFolder, robotAccount);
            if (record != null)
            {
                records.Add(record);
            }
        }
    }

    internal static RunRecord? TryRead(string folder, string robotAccount)
    {
        try
        {
            // The text after "robot_" becomes the process id: robot_42 gives "42".
            var processId = Path.GetFileName(folder)["robot_".Length..];
            // These reads can throw, for example on malformed process.json, and the catch below
            // then drops the whole run from the history.
            var (executionId, scenarioId) = ReadIds(folder);
            var started = ReadStart(folder);

            var result = RunResultFile.TryRead(folder);
            if (result != null)
            {
                return new RunRecord
                {
                    Folder = folder,
                    ProcessId = processId,
                    RobotAccount = robotAccount,
                    ExecutionId = executionId,
                    ScenarioId = scenarioId,
                    StartedAt = started,
                    FinishedAt = result.FinishedAt,
                    Outcome = ParseOutcome(result.Status),
                    Stage = result.Stage,
                    Description = result.Description,
                    WindowsSessionId = result.WindowsSessionId,
                };
            }

            // No result recorded: the outcome is inferred from the dll's log, a live runner
            // and the age of the files in the folder.
            var (outcome, description, finished) = Infer(folder);
            // Stage and WindowsSessionId stay null here, because only result.json carries them.
            return new RunRecord
            {
                Folder = folder,
                ProcessId = processId,
                RobotAccount = robotAccount,
                ExecutionId = executionId,
                ScenarioId = scenarioId,
                StartedAt = started,
                FinishedAt = finished,
                Outcome = outcome,
                Description = description,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Matching ignores case, so "success" maps to Success. An empty or unknown status counts as
    /// Running.
    /// </summary>
    private static RunOutcome ParseOutcome(string status) => status.ToUpperInvariant() switch
    {
        "SUCCESS" => RunOutcome.Success,
        "FAILED" => RunOutcome.Failed,
        "SYSTEM_ERROR" => RunOutcome.SystemError,
        "TIMEOUT" => RunOutcome.Timeout,
        "BUSINESS_ERROR" => RunOutcome.BusinessError,
        _ => RunOutcome.Running,
    };

    private static (string? executionId, string? scenarioId) ReadIds(string folder)
    {
        var file = Path.Combine(folder, "process.json");
        if (!File.Exists(file))
        {
            return (null, null);
        }

        using var document = JsonDocument.Parse(File.ReadAllText(file));
        return (Text(document, "id"), Text(document, "scenarioId"));
    }

    /// <summary>
    /// Only string values count, so a numeric id gives null.
    /// </summary>
    private static string? Text(JsonDocument document, string name) =>
        document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static DateTimeOffset ReadStart(string folder)
    {
        var marker = Utils.AcceptedMarkerPath(folder);
        // The marker's text is parsed with the invariant culture. A missing or unparsable marker
        // falls back to the folder's creation time with the local offset.
        if (File.Exists(marker) && DateTimeOffset.TryParse(
                File.ReadAllText(marker).Trim(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var value))
        {
            return value;
        }

        return new DateTimeOffset(Directory.GetCreationTime(folder));
    }

    private static (RunOutcome outcome, string? description, DateTimeOffset? finished) Infer(string folder)
    {
        var dllLog = Path.Combine(folder, "EvvaDor_ProcessTaskLog.txt");
        if (File.Exists(dllLog))
        {
            // The last line that contains [ABANDONED] wins, and its text after the tag becomes the
            // reason: "... [ABANDONED] runner lost" gives "runner lost". This check runs before
            // the liveness check, so an abandoned run is a SystemError even if a runner still
            // looks alive.
            var abandoned = File.ReadLines(dllLog).LastOrDefault(l => l.Contains("[ABANDONED]"));
            if (abandoned != null)
            {
                var reason = abandoned[(abandoned.IndexOf("[ABANDONED]", StringComparison.Ordinal) + "[ABANDONED]".Length)..].Trim();
                return (RunOutcome.SystemError, reason, new DateTimeOffset(File.GetLastWriteTime(dllLog)));
            }
        }

        // Utils.IsRunnerAlive decides liveness, and its out value is not used here.
        var alive = Utils.IsRunnerAlive(folder, out _);
        if (alive)
        {
            return (RunOutcome.Running, null, null);
        }

        // Only files directly in the folder are considered. An empty folder falls back to the
        // folder's own write time.
        var newest = Directory.EnumerateFiles(folder).Select(File.GetLastWriteTime).DefaultIfEmpty(Directory.GetLastWriteTime(folder)).Max();
        // Recent activity still counts as running. A file written 3 minutes ago keeps the run
        // Running, while one written 10 minutes ago makes it Interrupted, with that write time as
        // its finish.
        if (DateTime.Now - newest < TimeSpan.FromMinutes(5))
        {
            return (RunOutcome.Running, null, null);
        }

        return (RunOutcome.Interrupted, "no result was recorded - see the log", new DateTimeOffset(newest));
    }

    /// <summary>A folder that cannot be listed counts as empty.</summary>
    private static IEnumerable<string> SafeDirectories(string path, string pattern = "*")
    {
        try
        {
            return Directory.GetDirectories(path, pattern);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Zips the log trail of one run (see IsLogFile) into zipPath, replacing an existing file.
    /// </summary>
    public static void ExportLogs(RunRecord record, string zipPath)
    {
        if (File.Exists(zipPath))
        {
            // ZipArchiveMode.Create fails on an existing file, so the old archive is removed
            // first.
            File.Delete(zipPath);
        }

        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        // Subfolders are walked too, and IsLogFile decides which of their files go in.
        foreach (var file in Directory.EnumerateFiles(record.Folder, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(record.Folder, file);
            if (!IsLogFile(relative))
            {
                continue;
            }

            try
            {
                // The robot may still be writing these files, so they are opened with full sharing.
                using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Zip entry names use forward slashes. The entry is created only after the source
                // has opened, so a file that cannot be opened leaves no empty entry. Only
                // IOException is skipped, and any other exception ends the export.
                using var destination = archive.CreateEntry(relative.Replace('\\', '/'), CompressionLevel.Optimal).Open();
                source.CopyTo(destination);
            }
            catch (IOException)
            {
                // A file that cannot be read right now is skipped rather than failing the export.
            }
        }
    }

    /// <summary>
    /// What the log archive carries: never taskObject.json; everything in the external log
    /// collector's folder; and at the top level only log, result, process, status, env prefix
    /// and marker files.
    /// </summary>
    internal static bool IsLogFile(string relativePath)
    {
        var file = Path.GetFileName(relativePath);

        // This check comes first, so taskObject.json is left out even inside the collector folder.
        if (file.Equals("taskObject.json", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A file whose first path segment equals the collector folder name is kept, at any depth
        // below it.
        if (relativePath.Split('\\', '/')[0].Equals(ExternalLogCollectorFolder, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Any other nested file is dropped, so "sub\a.log" is excluded while "a.log" is kept.
        if (relativePath.Contains('\\') || relativePath.Contains('/'))
        {
            return false;
        }

        var extension = Path.GetExtension(file).ToLowerInvariant();
        // Example: EvvaDor_ProcessTaskLog.txt matches the Log.txt suffix, and status_1.json
        // matches the status_ prefix.
        return file.EndsWith("Log.txt", StringComparison.OrdinalIgnoreCase)
               || file.Equals("logs.txt", StringComparison.OrdinalIgnoreCase)
               || extension == ".log"
               || file.Equals(RunResultFile.FileName, StringComparison.OrdinalIgnoreCase)
               || file.Equals("process.json", StringComparison.OrdinalIgnoreCase)
               || file.StartsWith("status_", StringComparison.OrdinalIgnoreCase)
               || file.Equals("env_prefix.txt", StringComparison.OrdinalIgnoreCase)
               || file.Equals("accepted.marker", StringComparison.OrdinalIgnoreCase);
    }

    private static string ExternalLogCollectorFolder => ExternalLogCollector.SubFolderName;

    /// <summary>
    /// Returns the Windows session id of the current process, and the Process object is disposed
    /// after it is read.
    /// </summary>
    public static int CurrentSessionId()
    {
        using var process = Process.GetCurrentProcess();
        return process.SessionId;
    }
}
