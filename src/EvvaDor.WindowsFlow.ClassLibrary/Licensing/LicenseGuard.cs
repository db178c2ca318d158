using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvvaDor.WindowsFlow.ClassLibrary.RobotAccounts;

namespace EvvaDor.WindowsFlow.ClassLibrary.Licensing;

/// <summary>The answer of a licence check.</summary>
public sealed record LicenseCheck(LicenseStatus Status, string? Reason);

/// <summary>
/// Keeps what the platform said about this machine's licence - the licence, a "no licence" word or
/// the last error - in a file beside the robot account store, and decides from it whether work may
/// start. Every program of the agent asks it before a robot runs.
/// </summary>
public static class LicenseGuard
{
    /// <summary>
    /// The maker's RSA public key (XML form) that licence signatures are checked against. It is not
    /// part of this repository, so no signature verifies here and every licence is Invalid.
    /// </summary>
    private static readonly string? MakerPublicKey = null;

    private static readonly object FileLock = new object();

    public static string StatePath => Path.Combine(Path.GetDirectoryName(RobotAccountStore.DefaultPath)!, "license-state.json");

    private sealed class State
    {
        [JsonPropertyName("license")]
        public EvvadorLicense? License { get; set; }

        [JsonPropertyName("noLicenseStatus")]
        public string? NoLicenseStatus { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("updatedAt")]
        public DateTimeOffset UpdatedAt { get; set; }
    }

    /// <summary>Stores a licence the platform sent and tells how it checks now.</summary>
    public static LicenseStatus Store(EvvadorLicense license, DateTimeOffset now)
    {
        Save(new State { License = license, UpdatedAt = now });
        return Check(now).Status;
    }

    /// <summary>The platform reports no valid licence, in its own word (NO_LICENSE, EXPIRED, ...).</summary>
    public static void StoreNoLicense(string statusWord, DateTimeOffset now)
        => Save(new State { NoLicenseStatus = statusWord, UpdatedAt = now });

    /// <summary>The licence could not be read from the platform; a stored licence stays.</summary>
    public static void RecordError(string message, DateTimeOffset now)
    {
        var state = Load() ?? new State();
        state.Error = message;
        state.UpdatedAt = now;
        Save(state);
    }

    public static LicenseCheck Check(DateTimeOffset now)
    {
        var state = Load();
        var license = state?.License;
        if (license is null)
        {
            return new LicenseCheck(LicenseStatus.Missing,
                state?.NoLicenseStatus is { } word ? $"Platforma Evvador nie zgłasza ważnej licencji ({word})."
                : state?.Error ?? "Brak licencji Evvador: platforma jeszcze jej nie przysłała.");
        }
        if (!SignatureVerifies(license))
            return new LicenseCheck(LicenseStatus.Invalid, "Licencja Evvador ma nieprawidłowy podpis.");
        if (now < license.IssuedAt)
            return new LicenseCheck(LicenseStatus.NotStarted, $"Licencja Evvador obowiązuje dopiero od {license.IssuedAt:yyyy-MM-dd}.");
        if (now > license.ExpiresAt)
            return new LicenseCheck(LicenseStatus.Expired, $"Licencja Evvador wygasła {license.ExpiresAt:yyyy-MM-dd}.");
        if (!license.Licensees.Contains(Environment.MachineName, StringComparer.OrdinalIgnoreCase))
            return new LicenseCheck(LicenseStatus.NoLicensee, $"Licencja Evvador nie obejmuje tego komputera ({Environment.MachineName}).");
        return new LicenseCheck(LicenseStatus.Valid, null);
    }

    /// <summary>Why no robot may run now, or null when the licence is valid.</summary>
    public static string? ReasonNotToRun(DateTimeOffset now) => Check(now).Reason;

    private static bool SignatureVerifies(EvvadorLicense license)
    {
        if (MakerPublicKey is null || string.IsNullOrEmpty(license.Signature)) return false;
        try
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(MakerPublicKey);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(license.SignedText), Convert.FromBase64String(license.Signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static State? Load()
    {
        lock (FileLock)
        {
            try
            {
                return File.Exists(StatePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) : null;
            }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    private static void Save(State state)
    {
        lock (FileLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
        }
    }
}
