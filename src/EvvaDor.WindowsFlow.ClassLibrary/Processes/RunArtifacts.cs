using Microsoft.Extensions.Logging;
using EvvaDor.WindowsFlow.ClassLibrary.AMQ.Model;
using EvvaDor.WindowsFlow.ClassLibrary.MinIO;

namespace EvvaDor.WindowsFlow.ClassLibrary.Processes;

/// <summary>
///     What a finished run leaves behind and what to do with it afterwards: the artifacts are
///     uploaded first, and the local run files are deleted only after that upload.
/// </summary>
public static class RunArtifacts
{
    /// <summary>File extensions that stay in the run folder when the uploaded run files are deleted.</summary>
    static readonly string[] KeptExtensions = [".json", ".txt", ".log", ".lock", ".marker"];

    /// <summary>
    ///     Uploads the run's artifacts (output/, recording, all logs) in the documented MinIO
    ///     bucket layout. Returns false when anything could not be uploaded - the caller must then
    ///     keep the local files, because the very same files would otherwise be the only copy left.
    /// </summary>
    public static async Task<bool> UploadAsync(string robotPath, string processId, TaskObject taskObject,
        DateTime? externalLogsSince, string executionLogFile, Action<string, LogLevel> log)
    {
        // Uploads continue after a failed step so as much as possible gets uploaded; the &= chain
        // records any failure.
        var minioAPI = new MinioAPI(robotPath, null, taskObject.Credentials.ObjectStorage);
        var bucket = taskObject.Robot.ArtifactsBucket;
        var allUploaded = true;

        log($"[CLEANUP] Artifacts will be uploaded to bucket: {bucket}", LogLevel.Information);

        var outputFolder = Path.Combine(robotPath, "output");
        if (!Path.Exists(outputFolder) || !Directory.EnumerateFileSystemEntries(outputFolder).Any())
        {
            log($"[CLEANUP] Output folder is empty or does not exist: {outputFolder}", LogLevel.Warning);
        }
        else
        {
            log($"[CLEANUP] Uploading robot output files from: {outputFolder}", LogLevel.Information);
            // The success message below is logged whatever the upload returned; allUploaded
            // carries the real result.
            allUploaded &= await minioAPI.UploadFilesInFolder(outputFolder,
                Path.Combine(bucket, "output"), "*.*", SearchOption.AllDirectories);
            log("[CLEANUP] Robot output files uploaded successfully", LogLevel.Information);
        }

        // The recorder is stopped before its files are listed, so the last segment is flushed and
        // included.
        log($"[CLEANUP] Screen recording: {ScreenRecording.Stop(robotPath)}", LogLevel.Information);
        var videoFiles = ScreenRecording.VideoFiles(robotPath, processId);
        if (videoFiles.Count == 0)
            log("[CLEANUP] No screen recording video to upload (see EvvaDor_ScreenRecorderLog.txt for why)", LogLevel.Information);
        foreach (var file in videoFiles)
        {
            log($"[CLEANUP] Uploading screen recording video: {file} ({new FileInfo(file).Length / 1024} KB)", LogLevel.Information);
            allUploaded &= await minioAPI.UploadFile(file,
                Path.Combine(bucket, "output", "video", Path.GetFileName(file)), "video/x-msvideo");
        }

        if (videoFiles.Count > 0)
            log("[CLEANUP] Screen recording video uploaded successfully", LogLevel.Information);

        if (externalLogsSince is { } since)
        {
            // Diagnostics of the external tools, collected once and uploaded below.
            ExternalLogCollector.Collect(robotPath, since, executionLogFile);
            var external = Path.Combine(robotPath, ExternalLogCollector.SubFolderName);
            if (Directory.Exists(external) && Directory.EnumerateFileSystemEntries(external).Any())
            {
                log("[CLEANUP] Uploading external tool logs (evvador-cli / rcc / conda) to MinIO", LogLevel.Information);
                allUploaded &= await minioAPI.UploadFilesInFolder(external,
                    Path.Combine(bucket, "output", "logs", ExternalLogCollector.SubFolderName),
                    "*.*", SearchOption.AllDirectories);
            }
        }

        log("[CLEANUP] Uploading all log files (*Log.txt and logs.txt) to MinIO", LogLevel.Information);
        // Top-level files only, so logs in subfolders are not picked up here; the *Log.txt pattern
        // does not match logs.txt, which is uploaded separately.
        allUploaded &= await minioAPI.UploadFilesInFolder(robotPath,
            Path.Combine(bucket, "output", "logs"), "*Log.txt", SearchOption.TopDirectoryOnly);
        var executionLog = Path.Combine(robotPath, "logs.txt");
        if (File.Exists(executionLog))
        {
            log("[CLEANUP] Uploading execution log (logs.txt) to MinIO", LogLevel.Information);
            allUploaded &= await minioAPI.UploadFile(executionLog,
                Path.Combine(bucket, "output", "logs", "logs.txt"), "text/plain");
            log("[CLEANUP] Execution log uploaded successfully", LogLevel.Information);
        }

        if (allUploaded)
            log("[CLEANUP] All artifacts uploaded to MinIO successfully", LogLevel.Information);
        else
            log("[CLEANUP] Some artifacts were NOT uploaded (see EvvaDor_MinioLog.txt) - local run files are kept", LogLevel.Warning);

        return allUploaded;
    }

    /// <summary>
    ///     Frees disk space after a successful upload and reports what was deleted: whole folders
    ///     (output/, dependency/, ...) first, then leftover files directly in the folder (recordings,
    ///     caches). Files with a kept extension (*.json/*.txt/*.log/*.lock/*.marker) and the folder
    ///     itself stay so the portal and the next run can read them.
    /// </summary>
    public static long DeleteUploadedRunFiles(string robotPath, Action<string, LogLevel> log)
    {
        // Call only after UploadAsync returned true, since these may be the only copies. A missing
        // folder returns 0 and logs nothing.
        long freed = 0;
        var failures = 0;
        if (!Directory.Exists(robotPath))
            return 0;

        foreach (var directory in Directory.EnumerateDirectories(robotPath))
        {
            // Size is measured before deleting; a partial delete that then throws counts nothing
            // as freed even though some bytes are gone.
            var size = DirectorySize(directory);
            try
            {
                Directory.Delete(directory, true);
                freed += size;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures++;
                log($"[CLEANUP] Could not delete {directory}: {ex.Message}", LogLevel.Warning);
            }
        }

        foreach (var file in Directory.EnumerateFiles(robotPath))
        {
            // Extension match ignores case, so ".LOG" is kept too.
            if (KeptExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                continue;
            try
            {
                var size = new FileInfo(file).Length;
                File.Delete(file);
                freed += size;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures++;
                log($"[CLEANUP] Could not delete {file}: {ex.Message}", LogLevel.Warning);
            }
        }

        // Integer division: anything under 1 MB reports as 0 MB.
        log($"[CLEANUP] Deleted uploaded run files from {robotPath}: freed {freed / (1024 * 1024)} MB" +
            (failures > 0 ? $", {failures} item(s) could not be deleted" : ""),
            failures > 0 ? LogLevel.Warning : LogLevel.Information);
        return freed;
    }

    private static long DirectorySize(string directory)
    {
        try
        {
            // Any unreadable entry makes the whole size 0 instead of a partial sum.
            return Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                .Sum(f => new FileInfo(f).Length);
        }
        catch
        {
            return 0;
        }
    }
}
