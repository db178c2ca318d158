/*
 * Converts enum values to and from JSON strings with one naming function that a subclass passes
 * in, so reading reverses writing by searching every value for the matching name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvaDor.WindowsFlow.ClassLibrary.Model;

/// <summary>Writes an enum value under its wire name and reads it back from that name.</summary>
public abstract class WireNameConverter<T>(Func<T, string> toWireName) : JsonConverter<T> where T : struct, Enum
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var wire = reader.GetString();
        // This is a linear scan in declared order, so if two values had the same wire name, the
        // first one would be returned.
        foreach (T value in Enum.GetValues(typeof(T)))
        {
            if (toWireName(value) == wire) return value;
        }
        throw new JsonException($"Unknown {typeof(T).Name} '{wire}'.");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        => writer.WriteStringValue(toWireName(value));
}
