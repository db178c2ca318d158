using Microsoft.Extensions.Logging;
using EvvaDor.WindowsFlow.ClassLibrary.AMQ.Model;
using EvvaDor.WindowsFlow.ClassLibrary.Model.Telemetry;

namespace EvvaDor.WindowsFlow.ClassLibrary.Telemetry;

/// <summary>
/// Exposes the RobotProcess tasks this operator currently holds as <see cref="HeartbeatSession"/>s.
/// Reads files only.
/// </summary>
public class TelemetrySessionProvider
{
    private readonly string _destinationFolder;

    public TelemetrySessionProvider(string destinationFolder)
    {
        _destinationFolder = destinationFolder;
    }

    /// <summary>
    /// The queued tasks whose runner is alive; a file that cannot be read is logged as a warning and skipped.
    /// </summary>
    /// <returns>Empty list when the queue folder is missing; never null.</returns>
    public List<HeartbeatSession> GetActiveSessions(ILogger logger, string logPath)
    {
        var sessions = new List<HeartbeatSession>();
        var files = GetQueuedTaskFiles();

        foreach (var file in files)
        {
            try
            {
                // One bad file is skipped so that the remaining sessions are still reported.
                var session = ToSession(file);
                if (session is not null)
                {
                    sessions.Add(session);
                }
            }
            catch (Exception ex)
            {
                LoggingUtils.Log(logPath, $"Could not read session state from {Path.GetFileName(file)}: {ex.Message}",
                    logger, LogLevel.Warning);
            }
        }

        return sessions;
    }

    private string[] GetQueuedTaskFiles()
    {
        // Only task files at the top level of the queue folder that match the template name are
        // read.
        var folder = Path.Combine(_destinationFolder, Utils.TaskObjectTempFolder);

        if (!Directory.Exists(folder))
        {
            return Array.Empty<string>();
        }

        return Directory.GetFiles(folder, Utils.TaskObjectTemplate + "*.json", SearchOption.TopDirectoryOnly);
    }

    private HeartbeatSession? ToSession(string tempTaskObjectPath)
    {
        var task = Utils.ReadFromJson<TaskObject>(File.ReadAllText(tempTaskObjectPath));

        // Tasks without RDP credentials, a process id or a login are not RobotProcess tasks and
        // are left out.
        if (task?.Credentials?.Rdp is null || string.IsNullOrEmpty(task.ProcessId) ||
            string.IsNullOrEmpty(task.Credentials.Rdp.Login))
        {
            return null; // not a RobotProcess task
        }

        // The stored login is encrypted. The decrypted value picks the per-user robot folder.
        var login = CryptoUtils.Decypher(task.Credentials.Rdp.Login);
        var automationRobotPath = Path.Combine(_destinationFolder, "roboty", login, "robot_" + task.ProcessId);

        // A runner that is not alive is not an active session.
        if (!Utils.IsRunnerAlive(automationRobotPath, out _))
        {
            return null;
        }

        var lockPath = Utils.RunnerLockPath(automationRobotPath);

        return new HeartbeatSession
        {
            ProcessId = task.ProcessId,
            StartedAt = StartedAt(lockPath, tempTaskObjectPath),
            Reference = Reference(lockPath)
        };
    }

    /// <remarks>
    /// Creation time of the runner lock, else of the task file.
    /// </remarks>
    private static long StartedAt(string lockPath, string tempTaskObjectPath) =>
        new DateTimeOffset(File.GetCreationTimeUtc(File.Exists(lockPath) ? lockPath : tempTaskObjectPath), TimeSpan.Zero)
            .ToUnixTimeMilliseconds();

    /// <summary>
    /// The process id out of the lock, as <c>pid:&lt;n&gt;</c>.
    /// </summary>
    private static string? Reference(string lockPath)
    {
        try
        {
            // A lock whose content is not an integer gives no reference rather than an error.
            if (File.Exists(lockPath) && int.TryParse(File.ReadAllText(lockPath).Trim(), out var pid))
            {
                return $"pid:{pid}";
            }
        }
        catch (Exception)
        {
            // The reference is optional.
        }

        return null;
    }
}
