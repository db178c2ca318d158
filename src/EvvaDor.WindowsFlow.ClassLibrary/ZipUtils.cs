/*
 * Zip helpers over System.IO.Compression, each reporting to the console. IsZipFile checks the
 * extension and then tries to open the archive. ExtractZipFile unpacks beside the archive,
 * overwriting existing files. The compress methods write the archive into the folder of the first
 * input file, or into the parent of the zipped folder.
 */
using System.IO.Compression;

namespace EvvaDor.WindowsFlow.ClassLibrary;

public static class ZipUtils
{
    public static bool IsZipFile(string filePath)
    {
        // A file counts as a zip only when its extension is .zip in any case and it opens as an
        // archive. A renamed non-zip throws InvalidDataException and gives false. Other errors,
        // such as a missing file, are printed and also give false.
        if (Path.GetExtension(filePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                using var archive = new ZipArchive(stream, ZipArchiveMode.Read, true);
                return true;
            }
            catch (InvalidDataException)
            {
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
                return false;
            }
        }

        return false;
    }

    public static async Task ExtractZipFile(string zipFilePath)
    {
        var extractPath = Path.GetDirectoryName(zipFilePath);

        try
        {
            // Extraction is blocking, so it is pushed onto the thread pool. Failures are rethrown
            // after the console message, so callers can tell success from failure.
            await Task.Run(() => { ZipFile.ExtractToDirectory(zipFilePath, extractPath, true); });

            Console.WriteLine("ZIP file extracted successfully.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("An error occurred while extracting the ZIP file: " + ex.Message);
            throw;
        }
    }

    public static async Task CompressFile(string fileToZip, string zipFile)
    {
        // The zip name is joined to the source file's folder, so C:\data\a.txt with "a.zip" gives
        // C:\data\a.zip. FileMode.Create replaces an archive already there.
        var zipFilePath = Path.Combine(Path.GetDirectoryName(fileToZip), zipFile);


        using (var zipToOpen = new FileStream(zipFilePath, FileMode.Create))
        {
            using (var archive = new ZipArchive(zipToOpen, ZipArchiveMode.Create))
            {
                await Task.Run(() =>
                    archive.CreateEntryFromFile(fileToZip,
                        Path.GetFileName(fileToZip)));
            }
        }

        Console.WriteLine("File zipped successfully!");
    }

    public static async Task CompressFile(string zipFile, params string[] filesToZip)
    {
        // The archive goes into the first file's folder; an empty filesToZip throws
        // IndexOutOfRangeException here.
        var zipFilePath = Path.Combine(Path.GetDirectoryName(filesToZip[0]), zipFile);

        using (var zipToOpen = new FileStream(zipFilePath, FileMode.Create))
        {
            using (var archive = new ZipArchive(zipToOpen, ZipArchiveMode.Create))
            {
                // Each entry is awaited before the next starts, so only one write to the archive
                // runs at a time. Two files with the same name become two entries with that name.
                foreach (string file in filesToZip)
                    await Task.Run(() =>
                        archive.CreateEntryFromFile(file,
                            Path.GetFileName(file)));
            }
        }

        Console.WriteLine("Files zipped successfully!");
    }

    public static async Task CompressFolder(string folderToZip, string zipFile)
    {
        // Trailing separators are trimmed so GetDirectoryName returns the parent. For example,
        // C:\out\robot\ with "robot.zip" gives C:\out\robot.zip, beside the folder rather than
        // inside it. CreateFromDirectory throws if that file already exists.
        var zipFilePath = Path.Combine(Path.GetDirectoryName(folderToZip.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), zipFile);


        await Task.Run(() =>
            ZipFile.CreateFromDirectory(folderToZip,
                zipFilePath));

        Console.WriteLine("File zipped successfully!");
    }
}
