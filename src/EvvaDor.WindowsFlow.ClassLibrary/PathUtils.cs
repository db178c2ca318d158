using System;
using System.IO;

namespace EvvaDor.WindowsFlow.ClassLibrary;
public class PathUtils
{
    /// <summary>
    /// The Uri rules treat fromPath's last segment as a file unless it ends in a separator.
    /// Example: from C:\a\b to C:\a\b\c.txt gives b\c.txt.
    /// </summary>
    public static string GetRelativePath(string fromPath, string toPath)
    {
        // Normalize paths to handle variations in directory separators
        fromPath = Path.GetFullPath(fromPath);
        toPath = Path.GetFullPath(toPath);

        Uri fromUri = new Uri(fromPath);
        Uri toUri = new Uri(toPath);

        Uri relativeUri = fromUri.MakeRelativeUri(toUri);
        // Unescaping turns sequences such as %20 back into the characters they encode.
        string relativePath = Uri.UnescapeDataString(relativeUri.ToString());

        // Convert to platform-specific path separators
        return relativePath.Replace('/', Path.DirectorySeparatorChar);
    }
}
