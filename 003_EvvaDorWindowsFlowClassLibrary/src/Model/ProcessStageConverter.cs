using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvaDor.WindowsFlow.ClassLibrary.Model;

/// <summary>
/// Writes a <see cref="ProcessStage"/> under its wire name: the declared name in lower snake case
/// (EnvSetup is "env_setup"), the name that keys stage_timeouts_seconds too.
/// </summary>
public class ProcessStageConverter : JsonConverter<ProcessStage>
{
    public static string ToWireName(ProcessStage stage)
    {
        var name = stage.ToString();
        var wire = new StringBuilder();
        for (var i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i])) wire.Append('_');
            wire.Append(char.ToLowerInvariant(name[i]));
        }
        return wire.ToString();
    }

    public override ProcessStage Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var wire = reader.GetString();
        foreach (ProcessStage stage in Enum.GetValues(typeof(ProcessStage)))
        {
            if (ToWireName(stage) == wire) return stage;
        }
        throw new JsonException($"Unknown stage '{wire}'.");
    }

    public override void Write(Utf8JsonWriter writer, ProcessStage value, JsonSerializerOptions options)
        => writer.WriteStringValue(ToWireName(value));
}
