using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvaDor.WindowsFlow.ClassLibrary.Licensing;

/// <summary>
/// A licence as the platform sends it on the licence queue: its dates, the machines it covers and
/// the maker's signature over them.
/// </summary>
public sealed class EvvadorLicense
{
    [JsonPropertyName("issuedAt")]
    public DateTimeOffset IssuedAt { get; set; }

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>Machine names the licence covers.</summary>
    [JsonPropertyName("licensees")]
    public List<string> Licensees { get; set; } = new List<string>();

    /// <summary>Base64 signature over <see cref="SignedText"/>.</summary>
    [JsonPropertyName("signature")]
    public string Signature { get; set; } = string.Empty;

    /// <summary>What the signature covers.</summary>
    [JsonIgnore]
    public string SignedText => $"{IssuedAt:o}|{ExpiresAt:o}|{string.Join(",", Licensees)}";

    /// <summary>The licence in <paramref name="json"/>, or null when the message is not a licence (such as {"status":"NO_LICENSE"}).</summary>
    public static EvvadorLicense? Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("expiresAt", out _)
                || !document.RootElement.TryGetProperty("signature", out _))
            {
                return null;
            }
            return JsonSerializer.Deserialize<EvvadorLicense>(json);
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            return null;
        }
    }
}
