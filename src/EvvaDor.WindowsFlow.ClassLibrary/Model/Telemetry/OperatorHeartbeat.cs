/*
 * Shapes the heartbeat telemetry message as JSON with camelCase keys. It carries the operator's
 * identity, host, realm, optional licensee, capacity, projects and the send time in Unix
 * milliseconds, plus one HeartbeatSession per task whose runner is alive. Both lists start empty
 * rather than null, so a heartbeat with no sessions still carries an empty array.
 */
using System.Text.Json.Serialization;

namespace EvvaDor.WindowsFlow.ClassLibrary.Model.Telemetry;

/// <summary>The telemetry message that tells the platform this operator is alive and what it runs.</summary>
public class OperatorHeartbeat
{
    [JsonPropertyName("operatorId")]
    public string OperatorId { get; set; } = string.Empty;

    [JsonPropertyName("operatorType")]
    public string OperatorType { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("hostname")]
    public string Hostname { get; set; } = string.Empty;

    [JsonPropertyName("realmName")]
    public string RealmName { get; set; } = string.Empty;

    [JsonPropertyName("licensee")]
    public string? Licensee { get; set; }

    [JsonPropertyName("capacity")]
    public int Capacity { get; set; }

    [JsonPropertyName("projects")]
    public List<string> Projects { get; set; } = new List<string>();

    /// <summary>Unix milliseconds.</summary>
    [JsonPropertyName("sentAt")]
    public long SentAt { get; set; }

    [JsonPropertyName("sessions")]
    public List<HeartbeatSession> Sessions { get; set; } = new List<HeartbeatSession>();
}

/// <summary>One task whose robot runner is alive.</summary>
public class HeartbeatSession
{
    /// <summary>
    /// Identifies the task the live runner belongs to. StartedAt uses the same Unix-millisecond
    /// unit as SentAt, so the two can be compared directly.
    /// </summary>
    [JsonPropertyName("processId")]
    public string ProcessId { get; set; } = string.Empty;

    /// <summary>Unix milliseconds.</summary>
    [JsonPropertyName("startedAt")]
    public long StartedAt { get; set; }

    [JsonPropertyName("reference")]
    public string? Reference { get; set; }
}
