using System.Reflection;
using Microsoft.Extensions.Logging;
using EvvaDor.WindowsFlow.ClassLibrary.Model;

namespace EvvaDor.WindowsFlow.ClassLibrary.Telemetry;

/// <summary>
/// The constant part of every heartbeat: which operator, host and realm this is. Computed once.
/// </summary>
public class OperatorIdentity
{
    public string OperatorId { get; }
    public string Hostname { get; }
    public string RealmName { get; }
    public int Capacity { get; }
    public string Version { get; }

    public OperatorIdentity(InstallationSettings settings, ILogger logger, string logPath)
    {
        Hostname = Environment.MachineName;
        OperatorId = ResolveOperatorId(settings, logger, logPath);
        // A blank realm falls back to "evvador"; otherwise the configured value is trimmed.
        RealmName = string.IsNullOrWhiteSpace(settings.RealmName) ? "evvador" : settings.RealmName.Trim();
        // Capacity is the RDS licence count from the settings, not a measured value.
        Capacity = settings.NumberOfLicensesRDS;
        Version = ResolveVersion();

        LoggingUtils.Log(logPath,
            $"Operator identity resolved: operatorId={OperatorId}, hostname={Hostname}, " +
            $"realm={RealmName}, capacity={Capacity}, version={Version}",
            logger, LogLevel.Information);
    }

    private static string ResolveOperatorId(InstallationSettings settings, ILogger logger, string logPath)
    {
        // Both branches return ResolveId; the second only adds a warning that the machine name is
        // being used.
        if (!string.IsNullOrWhiteSpace(settings.OperatorName))
        {
            return ResolveId(settings);
        }

        var fallback = ResolveId(settings);
        LoggingUtils.Log(logPath,
            $"'operatorName' is not set in Settings.json - falling back to the machine name '{fallback}'. " +
            "The operator will show up in the admin panel under a name that means nothing to whoever reads it. " +
            "Set 'operatorName' to something readable, e.g. \"sap-vm-01\".",
            logger, LogLevel.Warning);
        return fallback;
    }

    /// <summary><c>operatorName</c> from Settings.json, else the machine name.</summary>
    public static string ResolveId(InstallationSettings settings) =>
        string.IsNullOrWhiteSpace(settings.OperatorName) ? Environment.MachineName : settings.OperatorName.Trim();

    /// <summary>
    /// Either lookup may give null. Null is returned only when neither assembly carries a version.
    /// </summary>
    private static string ResolveVersion()
    {
        // Entry assembly first; this library's own version only when there is no entry assembly version.
        return Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
               ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString();
    }
}
