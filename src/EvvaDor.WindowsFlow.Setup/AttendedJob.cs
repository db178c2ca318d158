namespace EvvaDor.WindowsFlow.Setup;

/// <summary>Pobranie robota z evvador i uruchomienie go przy biurku.</summary>
public static class AttendedJob
{
    /// <summary>Sprawdza licencję, w razie potrzeby pobiera i sprawdza robota, a potem go uruchamia.</summary>
    /// <param name="folder">Folder, do którego schodzi automatyzacja i z którego jest uruchamiana.</param>
    public static async Task<AttendedResult> RunAsync(EvvadorClient evvador, EvvadorRobot? robot, string folder,
        bool forceEnvironment, Action<string> status, Action<AttendedRunner> started, CancellationToken cancellation)
    {
        AttendedRunner? runner = null;
        try
        {
            var refusal = ClassLibrary.Licensing.LicenseGuard.ReasonNotToRun(DateTimeOffset.UtcNow);
            if (refusal is not null)
                return new AttendedResult(false, AttendedPhase.Prepare, -1, folder, refusal);

            if (robot is not null)
            {
                await evvador.DownloadRobotAsync(robot, folder, status, cancellation);
                var problem = AttendedRunner.Validate(folder);
                if (problem is not null)
                    throw new EvvadorException($"Pobrana automatyzacja „{robot.Name}” nie ma manifestu: {problem}", "");
            }
            runner = new AttendedRunner(folder, status) { ForceEnvironment = forceEnvironment };
            // The caller receives the runner before it starts, e.g. to show its status or stop it.
            started(runner);
            return await Task.Run(() => runner.Run(cancellation));
        }
        catch (OperationCanceledException)
        {
            // Cancellation during download or run is reported as a plain stop, not as an error.
            return new AttendedResult(false, AttendedPhase.Prepare, -1, runner?.WorkDirectory ?? folder, "Zatrzymano.");
        }
        catch (Exception exception)
        {
            // Download and manifest errors raised as EvvadorException keep their own text; any
            // other failure before the runner exists, with a robot given, is reported as a failed
            // download.
            var message = exception is EvvadorException
                ? exception.Message
                : robot is not null && runner is null
                    ? $"Nie udało się pobrać automatyzacji z evvador: {exception.Message}"
                    : exception.Message;
            return new AttendedResult(false, AttendedPhase.Prepare, -1, runner?.WorkDirectory ?? folder, message);
        }
    }

    /// <summary>Folder, do którego schodzi automatyzacja — stały dla danej automatyzacji. Sufiks
    /// z identyfikatora rozróżnia dwie automatyzacje o tej samej nazwie.</summary>
    public static string DownloadDirectory(EvvadorRobot robot)
    {
        var safe = robot.Name;
        // Spaces become underscores too, so the folder name has no spaces; e.g. "Faktury: maj"
        // becomes "Faktury__maj".
        foreach (var bad in Path.GetInvalidFileNameChars().Append(' '))
            safe = safe.Replace(bad, '_');
        // Only the first 40 characters of the name are kept; the id suffix added below tells apart
        // names that match up to that point.
        if (safe.Length > 40)
            safe = safe[..40];
        // Dashes are dropped before up to 8 characters are taken, so a dashed GUID id gives its
        // first 8 hex digits, and an id shorter than 8 is used whole.
        var id = robot.ScenarioCodeId.Replace("-", "");
        return Path.Combine(AttendedRunner.RootDirectory, "evvador", $"{safe}-{id[..Math.Min(8, id.Length)]}");
    }

    private static readonly string RecentPath = Path.Combine(AttendedRunner.ProfileDirectory, "recent.txt");
    private static readonly string SourcePath = Path.Combine(AttendedRunner.ProfileDirectory, "source.txt");

    /// <summary>Ile ostatnich folderów pamiętać do listy rozwijanej.</summary>
    public const int MaxRecent = 10;

    /// <summary>Ostatnie foldery, od najnowszych; puste wiersze są pomijane.</summary>
    public static List<string> LoadRecent()
    {
        try
        {
            return File.Exists(RecentPath)
                ? File.ReadAllLines(RecentPath).Where(l => l.Trim().Length > 0).ToList()
                : new List<string>();
        }
        catch { return new List<string>(); }
    }

    public static List<string> AddRecent(string folder)
    {
        // The folder moves to the front with any case-insensitive duplicate removed, and the list
        // is cut to MaxRecent entries.
        var recent = LoadRecent().Where(f => !f.Equals(folder, StringComparison.OrdinalIgnoreCase))
                                 .Prepend(folder).Take(MaxRecent).ToList();
        // A failed write is ignored; the caller still gets the updated list for this session.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RecentPath)!);
            File.WriteAllLines(RecentPath, recent);
        }
        catch { }
        return recent;
    }

    public static AttendedSource LoadSource()
    {
        try
        {
            if (File.Exists(SourcePath))
            {
                var lines = File.ReadAllLines(SourcePath);
                // Only an exact "evvador" on the first line selects the library; a missing or
                // short file yields folder mode with empty ids.
                return new AttendedSource(lines.ElementAtOrDefault(0) == "evvador", lines.ElementAtOrDefault(1) ?? "",
                    lines.ElementAtOrDefault(2) ?? "");
            }
        }
        catch { }
        return new AttendedSource(FromEvvador: false, "", "");
    }

    public static void SaveSource(AttendedSource source)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SourcePath)!);
            File.WriteAllLines(SourcePath, [source.FromEvvador ? "evvador" : "folder", source.ProjectId, source.RobotId]);
        }
        catch { }
    }
}
