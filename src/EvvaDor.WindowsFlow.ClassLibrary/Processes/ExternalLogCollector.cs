/*
 * Copies recent .log, .txt and .err files from a set of tool folders into an external-logs folder
 * under the robot path, writing each step to the given output file. Collect asks
 * CandidateDirectories for folders, skips those that do not exist and hands each existing one to
 * CopyLogsFrom, adding up the counts it returns. Copy and scan failures are caught and logged as
 * warnings rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using static EvvaDor.WindowsFlow.ClassLibrary.Utils;

namespace EvvaDor.WindowsFlow.ClassLibrary.Processes;

/// <summary>
/// Collects log files that the Robocorp/EvvaDor tooling writes OUTSIDE the robot's log directory
/// (its home directory, installation tree, etc.) during a run.
///
/// The copies are placed in a subfolder of the robot directory.
/// The originals are never deleted - only the copy is created.
/// </summary>
public static class ExternalLogCollector
{
    public static readonly string SubFolderName = "external-logs";

    /// <summary>
    /// 20 MiB, i.e. 20,971,520 bytes; a file of exactly this size is still copied.
    /// </summary>
    private const long MaxFileSizeBytes = 20 * 1024 * 1024;

    private static IEnumerable<string> CandidateDirectories()
    {
        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // Folders named by these variables come first and only when set to something non-blank;
        // the fixed folders below follow them.
        foreach (string variable in new[] { "ROBOCORP_HOME", "EVVADOR_HOME" })
        {
            string? fromEnv = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrWhiteSpace(fromEnv))
                yield return fromEnv;
        }

        yield return Path.Combine(userProfile, ".evvador");
        yield return Path.Combine(userProfile, ".robocorp");
        yield return Path.Combine(userProfile, ".conda");
        yield return Path.Combine(localAppData, "robocorp");
        yield return Path.Combine(localAppData, "evvador");
        yield return Path.Combine(appData, "evvador");
    }

    /// <param name="modifiedSince">Only files touched at or after this moment are collected.</param>
    public static void Collect(string robotPath, DateTime modifiedSince, string outputFilePath)
    {
        string targetRoot = Path.Combine(robotPath, SubFolderName);

        LoggingUtils.Log(outputFilePath, "========== COLLECTING EXTERNAL TOOL LOGS ==========", null, LogLevel.Information);
        LoggingUtils.Log(outputFilePath, "Target: " + targetRoot, null, LogLevel.Information);
        LoggingUtils.Log(
            outputFilePath,
            $"Including files modified since: {modifiedSince:yyyy-MM-dd HH:mm:ss}",
            null,
            LogLevel.Information);

        int copied = 0;
        // Distinct compares the strings exactly, so a variable that points at one of the fixed
        // folders is scanned once only when it is spelled the same way.
        foreach (string directory in CandidateDirectories().Distinct())
        {
            if (!Directory.Exists(directory))
            {
                LoggingUtils.Log(outputFilePath, "  (absent) " + directory, null, LogLevel.Information);
                continue;
            }

            LoggingUtils.Log(outputFilePath, "  (found)  " + directory, null, LogLevel.Information);
            copied += CopyLogsFrom(directory, targetRoot, modifiedSince, outputFilePath);
        }

        LoggingUtils.Log(outputFilePath, $"========== COLLECTED {copied} EXTERNAL LOG FILE(S) ==========", null, LogLevel.Information);
    }

    private static int CopyLogsFrom(string directory, string targetRoot, DateTime modifiedSince, string outputFilePath)
    {
        int copied = 0;
        try
        {
            // Each source keeps its own folder named after its last path segment, e.g. a .conda
            // folder lands in external-logs\.conda; the two evvador folders under local and
            // roaming app data share one subfolder, so a file at the same relative path in the
            // later one replaces the earlier copy.
            string subFolder = Path.Combine(targetRoot, new DirectoryInfo(directory).Name);

            foreach (string pattern in new[] { "*.log", "*.txt", "*.err" })
            {
                foreach (string file in Directory.EnumerateFiles(directory, pattern, SearchOption.AllDirectories))
                {
                    try
                    {
                        var info = new FileInfo(file);
                        // LastWriteTime is local time, so modifiedSince is compared as local time
                        // too.
                        if (info.LastWriteTime < modifiedSince || info.Length > MaxFileSizeBytes)
                            continue;

                        string relative = Path.GetRelativePath(directory, file);
                        string destination = Path.Combine(subFolder, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        File.Copy(file, destination, overwrite: true);

                        LoggingUtils.Log(outputFilePath, $"    copied: {relative} ({info.Length} bytes)", null, LogLevel.Information);
                        copied++;
                    }
                    catch (Exception ex)
                    {
                        // One locked or unreadable file is skipped and the rest are still tried.
                        LoggingUtils.Log(outputFilePath, $"    could not copy {file}: {ex.Message}", null, LogLevel.Warning);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Enumeration is lazy, so a folder that fails partway still reports the files copied
            // before the failure.
            LoggingUtils.Log(outputFilePath, $"  could not scan {directory}: {ex.Message}", null, LogLevel.Warning);
        }
        return copied;
    }
}
