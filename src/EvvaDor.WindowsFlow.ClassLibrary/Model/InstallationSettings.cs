/*
 * Holds the settings of one installation as read from JSON, each property bound to its key by
 * JsonPropertyName. A key missing from the file leaves the property at the initialiser value shown
 * here: 1 RDS licence, heartbeat on every 20 seconds, 120 s RDP timeout, 600 s runner start, 60
 * CLI minutes.
 */
using System.Text.Json.Serialization;

namespace EvvaDor.WindowsFlow.ClassLibrary.Model;

/// <summary>
/// Tools\Settings.json of one installation. Every key carries its JSON name, which the
/// configurator looks up by reflection.
/// </summary>
public class InstallationSettings
{
    /// <summary>
    /// The JSON names are also what the configurator looks these properties up by. Renaming one
    /// would stop existing Settings.json files from binding that value and would break that lookup.
    /// </summary>
    [JsonPropertyName("brokerconsoleurl")]
    public string BrokerConsoleUrl { get; set; } = string.Empty;

    [JsonPropertyName("brokerconsolelogin")]
    public string BrokerConsoleLogin { get; set; } = string.Empty;

    [JsonPropertyName("brokerconsolepassword")]
    public string BrokerConsolePassword { get; set; } = string.Empty;

    [JsonPropertyName("destinationFolder")]
    public string DestinationFolder { get; set; } = string.Empty;

    [JsonPropertyName("numberOfLicensesRDS")]
    public int NumberOfLicensesRDS { get; set; } = 1;

    [JsonPropertyName("debugDisableFreeRDP")]
    public bool DebugDisableFreeRDP { get; set; }

    [JsonPropertyName("debugDisableRabbitMQ")]
    public bool DebugDisableRabbitMQ { get; set; }

    [JsonPropertyName("heartbeatEnabled")]
    public bool HeartbeatEnabled { get; set; } = true;

    [JsonPropertyName("heartbeatIntervalSeconds")]
    public int HeartbeatIntervalSeconds { get; set; } = 20;

    [JsonPropertyName("rdpSessionTimeoutSeconds")]
    public int RdpSessionTimeoutSeconds { get; set; } = 120;

    [JsonPropertyName("runnerStartTimeoutSeconds")]
    public int RunnerStartTimeoutSeconds { get; set; } = 600;

    /// <summary>
    /// EvvaDorCliManager takes this as the local limit for each CLI phase, and 0 means no limit.
    /// WithTimeoutSeconds replaces it with the platform's limit rounded up to whole minutes, for
    /// example 90 s gives (90+59)/60 = 2 minutes. A missing Settings.json falls back to 0 there.
    /// </summary>
    [JsonPropertyName("evvaDorCliTimeoutMinutes")]
    public int EvvaDorCliTimeoutMinutes { get; set; } = 60;

    [JsonPropertyName("deleteRunFilesAfterUpload")]
    public bool DeleteRunFilesAfterUpload { get; set; }

    [JsonPropertyName("operatorName")]
    public string OperatorName { get; set; } = string.Empty;

    [JsonPropertyName("realmName")]
    public string RealmName { get; set; } = string.Empty;

    [JsonPropertyName("rdpHost")]
    public string RdpHost { get; set; } = string.Empty;

    [JsonPropertyName("envCacheEnabled")]
    public bool EnvCacheEnabled { get; set; }

    [JsonPropertyName("envCacheFolder")]
    public string EnvCacheFolder { get; set; } = string.Empty;

    [JsonPropertyName("envCacheMode")]
    public string EnvCacheMode { get; set; } = string.Empty;
}
