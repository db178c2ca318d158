#if NETFRAMEWORK
// The newer .NET APIs that the sources call, filled in for net48 as static extension members so
// that no calling line changes. Compiled for net48 only.
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;

internal static class Net48Polyfills
{
    extension(Path)
    {
        public static bool Exists(string? path) => !string.IsNullOrEmpty(path) && (File.Exists(path) || Directory.Exists(path));

        public static string GetRelativePath(string relativeTo, string path)
        {
            var from = Path.GetFullPath(relativeTo).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var to = Path.GetFullPath(path);
            if (string.Equals(from, to.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return ".";
            if (Path.GetPathRoot(from) != Path.GetPathRoot(to)) return to;
            var relative = Uri.UnescapeDataString(new Uri(from).MakeRelativeUri(new Uri(to)).ToString());
            return relative.Replace('/', Path.DirectorySeparatorChar);
        }
    }

    extension(File)
    {
        public static void Move(string sourceFileName, string destFileName, bool overwrite)
        {
            if (overwrite && File.Exists(destFileName)) File.Delete(destFileName);
            File.Move(sourceFileName, destFileName);
        }
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty);
    }

    extension(SHA256)
    {
        public static byte[] HashData(byte[] source)
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(source);
        }

        public static byte[] HashData(Stream source)
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(source);
        }
    }

    extension(ZipFile)
    {
        public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
        {
            if (!overwriteFiles)
            {
                ZipFile.ExtractToDirectory(sourceArchiveFileName, destinationDirectoryName);
                return;
            }
            using var archive = ZipFile.OpenRead(sourceArchiveFileName);
            foreach (var entry in archive.Entries)
            {
                var target = Path.GetFullPath(Path.Combine(destinationDirectoryName, entry.FullName));
                if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, true);
            }
        }
    }

    extension(string text)
    {
        public bool StartsWith(char value) => text.Length > 0 && text[0] == value;

        public bool EndsWith(char value) => text.Length > 0 && text[text.Length - 1] == value;

        public string[] Split(string separator) => text.Split(new[] { separator }, StringSplitOptions.None);
    }

    extension(string)
    {
        public static string Join(char separator, params string[] values) => string.Join(separator.ToString(), values);
    }

    extension(Stream stream)
    {
        public Task CopyToAsync(Stream destination, CancellationToken cancellationToken) => stream.CopyToAsync(destination, 81920, cancellationToken);
    }

    extension(Process process)
    {
        /// <summary>Ends the process and, when asked, its child processes first.</summary>
        public void Kill(bool entireProcessTree)
        {
            if (entireProcessTree && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                using var taskkill = Process.Start(new ProcessStartInfo("taskkill", $"/T /F /PID {process.Id}") { UseShellExecute = false, CreateNoWindow = true });
                taskkill?.WaitForExit();
                return;
            }
            if (entireProcessTree)
            {
                foreach (var child in ChildrenOf(process.Id))
                {
                    try { child.Kill(true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
                }
            }
            process.Kill();
        }
    }

    extension<TKey, TValue>(KeyValuePair<TKey, TValue> pair)
    {
        public void Deconstruct(out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }

    private static IEnumerable<Process> ChildrenOf(int parentId)
    {
        // Under Mono on Linux, /proc/<pid>/stat names each process's parent.
        var children = new List<Process>();
        foreach (var candidate in Process.GetProcesses())
        {
            try
            {
                var stat = File.ReadAllText($"/proc/{candidate.Id}/stat");
                var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                if (int.Parse(fields[1]) == parentId) children.Add(candidate);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException)
            {
            }
        }
        return children;
    }
}
#endif
