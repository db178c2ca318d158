using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace EvvaDor.WindowsFlow.ClassLibrary.Processes;

/// <summary>
/// What a robot's environment declaration asks for, and the form the cache uses to build the same
/// environment centrally - a <c>conda.yaml</c> build or a requirements environment with optional Python.
/// Discovered from <c>evvador.yaml</c>, with the legacy <c>conda.yaml</c> as a fallback.
/// A dependency file that references other files or a local path is rejected;
/// only self-contained, self-describing files can be reproduced from a cache key.
/// </summary>
public sealed class EnvironmentSpec
{
    /// <summary>Bump when the manifest format or its meaning changes - a new format keys, stamps and builds afresh.</summary>
    public const string FormatVersion = "wf-envcache-v2";
    /// <summary>
    /// The same file name is used both to read the robot's declaration and for the manifest
    /// generated inside an entry.
    /// </summary>
    public const string ManifestFileName = "evvador.yaml";

    /// <summary>The previous declaration file. Only used while a robot does not carry the current one.</summary>
    public const string LegacyCondaFileName = "conda.yaml";

    /// <summary>A top-level mapping key with whatever follows its colon.</summary>
    private static readonly Regex TopLevelKey = new(@"^(?<key>[A-Za-z_][\w-]*)\s*:(?<rest>.*)$");

    /// <summary>An indented child of a block mapping.</summary>
    private static readonly Regex ChildKey = new(@"^\s+(?<key>[A-Za-z_][\w-]*)\s*:\s*(?<value>.*?)\s*$");

    /// <summary>
    /// A line of a dependency file that depends on another file or a local path: a drive, rooted
    /// or relative path (a word with a slash before any scheme's colon), not a URL.
    /// </summary>
    private static readonly Regex LocalReference = new(
        @"(^|\s|-\s*)(-r|-c|-e|--requirement|--constraint|--editable)(\s|=|$)|file:|(^|[\s=@])([A-Za-z]:)?[\w.\-\\/]*[\\/]",
        RegexOptions.Multiline);

    public EnvironmentKind Kind { get; }

    /// <summary>e.g. 3.12. Null means the dependency file decides.</summary>
    public string? PythonVersion { get; }

    /// <summary>The dependency file content exactly as the robot declared it.</summary>
    public string DependencyContent { get; }

    public string SourceFile { get; }

    private EnvironmentSpec(EnvironmentKind kind, string? pythonVersion, string dependencyContent, string sourceFile)
    {
        Kind = kind;
        PythonVersion = pythonVersion;
        DependencyContent = dependencyContent;
        SourceFile = sourceFile;
    }

    public string DependencyFileName => Kind == EnvironmentKind.Conda ? LegacyCondaFileName : "requirements.txt";

    /// <summary>
    /// The cache key: CLI identity + parsed declaration. The declaration is normalized to its parsed
    /// values - comments, blank lines and key spelling do not change it, so they never miss the cache.
    /// </summary>
    public string Key(string cliFingerprint)
    {
        string canonical = new StringBuilder()
            .Append(FormatVersion).Append('\n')
            .Append("cli=").Append(cliFingerprint).Append('\n')
            .Append("kind=").Append(Kind.ToString().ToLowerInvariant()).Append('\n')
            .Append("python=").Append(PythonVersion ?? "default").Append('\n')
            .Append("deps=").Append(Sha256Hex(DependencyContent)).Append('\n')
            .ToString();
        // Only the first 32 hex characters are used, which keeps folder names short. The
        // dependency text is hashed as written, so any edit to it is a new key.
        return Sha256Hex(canonical)[..32];
    }

    /// <summary>The declaration this spec compiles into, pointing the entrypoint at a file inside the entry.</summary>
    public string BuildManifest(string entrypointFileName)
    {
        var manifest = new StringBuilder()
            .Append("version: 1\n")
            .Append("run:\n")
            .Append("  type: python\n")
            .Append("  entrypoint: ").Append(entrypointFileName).Append('\n')
            .Append("environment:\n")
            .Append(Kind == EnvironmentKind.Conda ? "  conda: " : "  requirements: ")
            .Append(DependencyFileName).Append('\n');
        if (PythonVersion != null)
            manifest.Append("  python: \"").Append(PythonVersion).Append("\"\n");
        return manifest.ToString();
    }

    // ------------------------------------------------------------------ parsing

    /// <summary>
    /// Reads the exact top-level declaration from a robot directory.
    /// Returns null plus a reason when the robot has none, or one the cache cannot reproduce.
    /// </summary>
    public static EnvironmentSpec? TryRead(string robotDirectory, out string reason)
    {
        string manifestPath = Path.Combine(robotDirectory, ManifestFileName);
        // evvador.yaml wins over conda.yaml when both are present.
        if (File.Exists(manifestPath))
            return FromManifest(robotDirectory, File.ReadAllText(manifestPath), out reason);

        string legacyCondaPath = Path.Combine(robotDirectory, LegacyCondaFileName);
        if (File.Exists(legacyCondaPath))
            return FromDependencyFile(EnvironmentKind.Conda, pythonVersion: null, legacyCondaPath, out reason);

        reason = $"neither {ManifestFileName} nor {LegacyCondaFileName} found";
        return null;
    }

    internal static EnvironmentSpec? FromManifest(string robotDirectory, string manifest, out string reason)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        bool inEnvironment = false;
        bool sawEnvironment = false;
        foreach (string rawLine in manifest.Replace("\r\n", "\n").Split('\n'))
        {
            string line = StripComment(rawLine);
            if (string.IsNullOrWhiteSpace(line))
                continue;

            Match top = TopLevelKey.Match(line);
            if (top.Success)
            {
                // Each top-level key opens or closes the environment section, so only children of
                // environment are read.
                inEnvironment = top.Groups["key"].Value == "environment";
                if (inEnvironment)
                {
                    sawEnvironment = true;
                    // Inline forms such as "environment: {...}" are rejected, because only block
                    // mappings are parsed.
                    if (!string.IsNullOrWhiteSpace(top.Groups["rest"].Value))
                    {
                        reason = "environment section is not a block mapping";
                        return null;
                    }
                }
                continue;
            }

            if (!inEnvironment)
                continue;

            Match child = ChildKey.Match(line);
            // List items are rejected even when they match the child-key pattern.
            if (!child.Success || line.TrimStart().StartsWith("-"))
            {
                reason = $"unsupported line in environment section: '{rawLine.Trim()}'";
                return null;
            }
            string name = child.Groups["key"].Value;
            if (name != "conda" &&
                name != "requirements" &&
                name != "python")
            {
                reason = $"environment.{name} is not supported by the cache";
                return null;
            }

            string value = Unquote(child.Groups["value"].Value);
            if (value.Length == 0)
            {
                reason = $"environment.{name} has no value";
                return null;
            }
            // A repeated key is overwritten, so the last occurrence wins.
            values[name] = value;
        }

        if (!sawEnvironment)
        {
            reason = $"{ManifestFileName} has no environment section";
            return null;
        }

        bool hasConda = values.TryGetValue("conda", out string? conda);
        bool hasRequirements = values.TryGetValue("requirements", out string? requirements);
        values.TryGetValue("python", out string? python);

        // Rejects declaring both conda and requirements, and also declaring neither.
        if (hasConda == hasRequirements)
        {
            reason = "environment must declare exactly one of conda or requirements";
            return null;
        }
        if (hasConda && python != null)
        {
            reason = "environment.python cannot be combined with conda";
            return null;
        }

        string dependencyRelative = hasConda ? conda! : requirements!;
        // Relative dependency paths resolve against the robot directory; ../ paths and absolute
        // paths outside it are rejected.
        string dependencyPath = Path.GetFullPath(Path.Combine(robotDirectory, dependencyRelative));
        if (!IsInside(robotDirectory, dependencyPath))
        {
            reason = $"dependency file '{dependencyRelative}' is outside the robot directory";
            return null;
        }
        if (!File.Exists(dependencyPath))
        {
            reason = $"dependency file '{dependencyRelative}' does not exist";
            return null;
        }

        return FromDependencyFile(hasConda ? EnvironmentKind.Conda : EnvironmentKind.Requirements, python, dependencyPath, out reason);
    }

    private static EnvironmentSpec? FromDependencyFile(EnvironmentKind kind, string? pythonVersion, string path, out string reason)
    {
        // Line endings are normalized before hashing, so CRLF and LF copies of a file produce the
        // same key.
        string content = File.ReadAllText(path).Replace("\r\n", "\n");
        foreach (string rawLine in content.Split('\n'))
        {
            string line = StripComment(rawLine);
            // Comments are stripped first, so a commented-out -r line does not cause a rejection.
            if (LocalReference.IsMatch(line))
            {
                reason = $"{Path.GetFileName(path)} references other files or local paths: '{rawLine.Trim()}'";
                return null;
            }
        }
        reason = string.Empty;
        return new EnvironmentSpec(kind, pythonVersion, content, path);
    }

    /// <summary>Drops a trailing comment.</summary>
    private static string StripComment(string line)
    {
        // YAML starts a comment at the very beginning of a line or after a space.
        int at = line.StartsWith('#') ? 0 : line.IndexOf(" #", StringComparison.Ordinal);
        // Example: "pkg==1.0 # pin" becomes "pkg==1.0 ". A # with no space before it, as in a URL
        // fragment, is kept.
        return at < 0 ? line : line[..at];
    }

    private static string Unquote(string value)
    {
        // Quotes are removed only when both ends carry the same quote character.
        if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[^1] == value[0])
            return value[1..^1];
        return value;
    }

    private static bool IsInside(string directory, string path)
    {
        // The trailing separator stops a sibling such as robot2 from counting as inside robot.
        string normalizedDirectory = Path.GetFullPath(directory).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return path.StartsWith(normalizedDirectory, StringComparison.OrdinalIgnoreCase);
    }

    internal static string Sha256Hex(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
