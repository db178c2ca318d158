using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace EvvaDor.WindowsFlow.ClassLibrary;

/// <summary>
/// A per-robot mirror of the scattered log files: messages come together in one file,
/// execution.log, in the robot folder, each line tagged with time, level, process and source.
///
/// Lines are appended one at a time under an exclusive lock and the file is closed right away,
/// so other readers and writers of the file are not blocked.
/// </summary>
public static class ExecutionLog
{
    public const string FileName = "execution.log";

    /// <summary>Serialises the writes of this process.</summary>
    private static readonly object FileLock = new object();

    /// <summary>
    /// The robot folder the current async flow logs to, set by BeginTask; used when a file
    /// path does not lie inside a robot folder.
    /// </summary>
    private static readonly AsyncLocal<string?> CurrentRobotPath = new AsyncLocal<string?>();

    /// <summary>
    /// Computed once per process. A failure becomes "?" so the static initialiser never throws.
    /// </summary>
    private static readonly string ProcessName = ShortProcessName();

    /// <summary>Everything logged on this flow, until the scope is disposed, goes to the robot's execution.log.</summary>
    public static IDisposable BeginTask(string robotPath)
    {
        // The outer value is kept so that disposing a nested scope restores the enclosing robot
        // folder instead of clearing it.
        var previous = CurrentRobotPath.Value;
        CurrentRobotPath.Value = robotPath;
        return new Scope(previous);
    }

    private sealed class Scope : IDisposable
    {
        private readonly string? _previous;
        public Scope(string? previous) => _previous = previous;
        public void Dispose() => CurrentRobotPath.Value = _previous;
    }

    /// <summary>
    /// One message into robotPath\execution.log. Nothing is written when the folder does not
    /// exist; a busy file is retried a few times.
    /// </summary>
    public static void Append(string robotPath, string source, LogLevel level, string message)
    {
        if (string.IsNullOrEmpty(robotPath) || !Directory.Exists(robotPath))
        {
            return;
        }

        // Local time with millisecond precision in a fixed format, independent of the culture.
        var prefix = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {LevelTag(level)} [{ProcessName}/{source}] ";

        // A multi-line message keeps its shape: every continuation line is indented instead
        // of colliding with the next record.
        var continuation = Environment.NewLine + new string(' ', 4);
        // Example: "a\r\nb\n" becomes "a", a newline, four spaces, then "b". Trailing newlines are
        // dropped so each record ends with exactly one.
        var body = (message ?? string.Empty)
            .TrimEnd('\r', '\n')
            .Replace("\r\n", "\n")
            .Replace("\n", continuation);

        WriteWithRetry(Path.Combine(robotPath, FileName), prefix + body + Environment.NewLine);
    }

    /// <summary>
    /// Called from LoggingUtils for every message written to a log file. The robot folder
    /// comes from the path the file was written to, otherwise from the current task.
    /// </summary>
    internal static void Mirror(string filePath, LogLevel level, string message)
    {
        // Skipping execution.log itself stops a message from being mirrored back into the file it
        // came from.
        if (string.Equals(Path.GetFileName(filePath), FileName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The folder derived from the path takes precedence over the one set for the async flow.
        var robotPath = RobotFolderOf(filePath) ?? CurrentRobotPath.Value;
        if (robotPath != null)
        {
            Append(robotPath, SourceName(filePath), level, message);
        }
    }

    /// <summary>
    /// Appends text to a file and copies it into execution.log of the robot folder the file
    /// lies in.
    /// </summary>
    public static void AppendAndMirror(string filePath, string text)
    {
        File.AppendAllText(filePath, text);

        var robotPath = RobotFolderOf(filePath);
        // The source file is always written. Text that is only whitespace is not mirrored.
        if (robotPath == null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        Append(robotPath, SourceName(filePath), LogLevel.Information, text);
    }

    /// <summary>Copies the contents of a file into the robot's execution.log.</summary>
    public static void AppendFileContents(string robotPath, string filePath, string source)
    {
        try
        {
            if (File.Exists(filePath))
            {
                Append(robotPath, source, LogLevel.Information, File.ReadAllText(filePath));
            }
        }
        catch (Exception ex)
        {
            Append(robotPath, source, LogLevel.Warning, "Could not copy " + filePath + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The robot folder a file belongs to: the nearest robot_* ancestor that lies two or three
    /// levels below a roboty folder (roboty\[account]\robot_* or roboty\[account]\[sub]\robot_*).
    /// </summary>
    public static string? RobotFolderOf(string filePath)
    {
        try
        {
            var directory = new FileInfo(filePath).Directory;
            while (directory != null)
            {
                // Walks upward, so the nearest qualifying folder wins. Example:
                // d\roboty\acc\robot_7\sub\x.txt gives d\roboty\acc\robot_7.
                if (directory.Name.StartsWith("robot_", StringComparison.OrdinalIgnoreCase))
                {
                    var roboty = directory.Parent;
                    if (string.Equals(roboty?.Parent?.Name, "roboty", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(roboty?.Parent?.Parent?.Name, "roboty", StringComparison.OrdinalIgnoreCase))
                    {
                        return directory.FullName;
                    }
                }

                directory = directory.Parent;
            }
        }
        catch
        {
            // A path that cannot be parsed is simply not a robot's file.
        }

        return null;
    }

    /// <summary>The file name without extension, EvvaDor_ prefix and Log suffix.</summary>
    public static string SourceName(string filePath)
    {
        var name = Path.GetFileNameWithoutExtension(filePath);
        if (name.StartsWith("EvvaDor_", StringComparison.OrdinalIgnoreCase))
        {
            name = name["EvvaDor_".Length..];
        }

        // The length check keeps a file named exactly "Log". Example: EvvaDor_ProcessTaskLog.txt
        // gives ProcessTask. The prefix match ignores case, but the suffix match is
        // case-sensitive.
        if (name.EndsWith("Log", StringComparison.Ordinal) && name.Length > 3)
        {
            name = name[..^"Log".Length];
        }

        return name;
    }

    private static void WriteWithRetry(string path, string text)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        // Up to 10 tries, 15 ms apart, about 150 ms in total. After the last failure the line is
        // dropped without notice.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                // The lock serialises writes only within this process. Other processes are
                // coordinated through the share flags and the retries.
                lock (FileLock)
                {
                    using var stream = new FileStream(path, FileMode.Append, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (IOException)
            {
                Thread.Sleep(15);
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                // Waiting does not clear a denied access, so it gives up at once.
                return;
            }

            break;
        }
    }

    private static string LevelTag(LogLevel level)
    {
        // Every tag is five characters wide, so the columns line up.
        return level switch
        {
            LogLevel.Error or LogLevel.Critical => "ERROR",
            LogLevel.Warning => "WARN ",
            LogLevel.Debug or LogLevel.Trace => "DEBUG",
            _ => "INFO ",
        };
    }

    private static string ShortProcessName()
    {
        try
        {
            var name = Process.GetCurrentProcess().ProcessName;
            return name.StartsWith("EvvaDor.WindowsFlow.", StringComparison.OrdinalIgnoreCase)
                ? name["EvvaDor.WindowsFlow.".Length..]
                : name;
        }
        catch
        {
            return "?";
        }
    }
}
