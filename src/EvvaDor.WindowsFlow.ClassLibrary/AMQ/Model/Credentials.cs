using System.Text.Json.Serialization;

namespace EvvaDor.WindowsFlow.ClassLibrary.AMQ.Model;

/// <summary>The robot account the task's RDP session opens with; login and password are encrypted.</summary>
public class RDP
{
    [JsonPropertyName("login")]
    public string Login { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;

    [JsonPropertyName("resolution")]
    public Resolution Resolution { get; set; }

    /// <summary>True when the login was taken from this machine's robot account pool.</summary>
    [JsonPropertyName("assigned_by_windows_flow")]
    public bool AssignedByWindowsFlow { get; set; }

    [JsonPropertyName("record_session")]
    public bool? RecordSession { get; set; }
}

public class Resolution
{
    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }
}

/// <summary>The object storage the robot's sources come from and its artifacts go to; login and password are encrypted.</summary>
public class ObjectStorage
{
    [JsonPropertyName("base_url")]
    public string BaseUrl { get; set; } = string.Empty;

    [JsonPropertyName("login")]
    public string Login { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;
}

/// <summary>An input file: <see cref="Source"/> is "/bucket/path", <see cref="Target"/> is relative to the robot folder.</summary>
public class RequestedData
{
    [JsonPropertyName("source")]
    public string Source { get; set; } = string.Empty;

    [JsonPropertyName("target")]
    public string Target { get; set; } = string.Empty;
}
