using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using EvvaDor.WindowsFlow.ClassLibrary.Model;

namespace EvvaDor.WindowsFlow.Setup;

/// <summary>Settings.json of one installation. The file is a flat map of key-value pairs with unknown keys allowed,
/// so we only touch the key we need: everything else is kept as is (the JsonNode tree is kept whole).
/// Writing goes via a temporary file, so a crash mid-write cannot leave a half-written file behind.</summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver()
    };

    private static readonly JsonDocumentOptions ReadOptions = new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

    /// <summary>JSON key name for an InstallationSettings property (per the JsonPropertyName attribute).</summary>
    public static string Key(string propertyName) =>
        (typeof(InstallationSettings).GetProperty(propertyName)
         ?? throw new ArgumentException($"InstallationSettings has no property {propertyName}"))
        .GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? propertyName;

    /// <summary>Key of the bot account list: an array of account names (see EvvaDor.WindowsFlow.ClassLibrary.RobotAccounts) that the service works under automatically.</summary>
    public const string RobotAccountsKey = "robotAccounts";

    public static string SettingsPath(string installDir) => Path.Combine(installDir, "Tools", "Settings.json");

    private readonly JsonObject _root;

    private SettingsStore(string filePath, JsonObject root)
    {
        FilePath = filePath;
        _root = root;
    }

    public string FilePath { get; }

    /// <summary>Reads Settings.json in TOLERANT mode (comments and trailing commas).</summary>
    public static SettingsStore Load(string installDir)
    {
        var path = SettingsPath(installDir);
        var root = File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path), documentOptions: ReadOptions) as JsonObject ?? new JsonObject()
            : new JsonObject();
        return new SettingsStore(path, root);
    }

    /// <summary>Load, or null with the reason when the file cannot be read or does not parse.</summary>
    public static SettingsStore? TryLoad(string installDir, out string? problem)
    {
        problem = null;
        try
        {
            return Load(installDir);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            problem = exception.Message;
            return null;
        }
    }

    public string GetString(string propertyName, string fallback = "") =>
        _root[Key(propertyName)] is JsonValue { } v && v.TryGetValue<string>(out var value) ? value : fallback;

    public int GetInt(string propertyName, int fallback) =>
        _root[Key(propertyName)] is JsonValue { } v && v.TryGetValue<int>(out var value) ? value : fallback;

    public bool GetBool(string propertyName, bool fallback) =>
        _root[Key(propertyName)] is JsonValue { } v && v.TryGetValue<bool>(out var value) ? value : fallback;

    public void Set(string propertyName, string value) => _root[Key(propertyName)] = value;
    public void Set(string propertyName, int value) => _root[Key(propertyName)] = value;
    public void Set(string propertyName, bool value) => _root[Key(propertyName)] = value;

    /// <summary>Account names of robots (bot accounts) - the service picks them up after login and works under them on its own.</summary>
    public IReadOnlyList<string> RobotAccounts =>
        _root[RobotAccountsKey] is JsonArray array
            ? array.OfType<JsonValue>()
                .Select(v => v.TryGetValue<string>(out var s) ? s : null)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s!)
                .ToList()
            : [];

    /// <summary>Adds an account (no duplicates - comparison without case).</summary>
    public void AddRobotAccount(string userName)
    {
        if (RobotAccounts.Contains(userName, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }
        // A missing key or a non-array value is replaced by a new array.
        var array = _root[RobotAccountsKey] as JsonArray ?? [];
        array.Add(JsonValue.Create(userName));
        _root[RobotAccountsKey] = array;
    }

    /// <summary>Removes an account from the list (comparison without case; nothing if absent).</summary>
    public void RemoveRobotAccount(string userName)
    {
        if (_root[RobotAccountsKey] is not JsonArray array)
        {
            return;
        }
        // Iterates over a copy, since removing from the array while enumerating it would break the
        // loop.
        foreach (var node in array.ToList())
        {
            if (node is JsonValue { } v && v.TryGetValue<string>(out var s) && string.Equals(s, userName, StringComparison.OrdinalIgnoreCase))
            {
                array.Remove(node);
            }
        }
    }

    /// <summary>Merges in the keys of another Settings.json (adds new ones, overwrites the common ones).</summary>
    public void MergeFrom(string otherFilePath)
    {
        var other = JsonNode.Parse(File.ReadAllText(otherFilePath), documentOptions: ReadOptions) as JsonObject
                    ?? throw new InvalidDataException($"{otherFilePath} does not contain a JSON object");
        foreach (var (key, value) in other.ToList())                                 // ToList: a snapshot of the other object's entries
        {
            // Deep clone because a node can belong to only one parent; a null value is stored as
            // JSON null.
            _root[key] = value?.DeepClone();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        if (File.Exists(FilePath))
        {
            // Keeps the previous contents as a .bak before they are replaced.
            File.Copy(FilePath, FilePath + ".bak", overwrite: true);
        }
        var tempFile = FilePath + ".tmp";
        File.WriteAllText(tempFile, _root.ToJsonString(WriteOptions));
        // Writing to .tmp and then moving it over the target means readers see either the old or
        // the whole new file.
        File.Move(tempFile, FilePath, overwrite: true);
    }
}
