using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvaDor.WindowsFlow.ClassLibrary.Model;

/// <summary>
/// Writes a <see cref="TaskObjectStatus"/> under the platform's status name (SUCCESS, FAILED,
/// SYSTEM_ERROR, TIMEOUT, BUSINESS_ERROR, IN_PROGRESS).
/// </summary>
public class TaskObjectStatusConverter : JsonConverter<TaskObjectStatus>
{
    public static string ToWireName(TaskObjectStatus status) => status switch
    {
        TaskObjectStatus.InProgress => "IN_PROGRESS",
        TaskObjectStatus.Success => "SUCCESS",
        TaskObjectStatus.Failed => "FAILED",
        TaskObjectStatus.SystemError => "SYSTEM_ERROR",
        TaskObjectStatus.BusinessError => "BUSINESS_ERROR",
        TaskObjectStatus.Timeout => "TIMEOUT",
        _ => status.ToString().ToUpperInvariant(),
    };

    public override TaskObjectStatus Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var wire = reader.GetString();
        foreach (TaskObjectStatus status in Enum.GetValues(typeof(TaskObjectStatus)))
        {
            if (ToWireName(status) == wire) return status;
        }
        throw new JsonException($"Unknown status '{wire}'.");
    }

    public override void Write(Utf8JsonWriter writer, TaskObjectStatus value, JsonSerializerOptions options)
        => writer.WriteStringValue(ToWireName(value));
}
