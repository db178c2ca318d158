using System.Text.Json.Serialization;
using EvvaDor.WindowsFlow.ClassLibrary.Model;

namespace EvvaDor.WindowsFlow.ClassLibrary.AMQ.Model;

/// <summary>
/// Task message as deserialised from the broker JSON; property names follow the wire format,
/// including the "cretentials" spelling.
/// </summary>
public class TaskObject
{
    [JsonPropertyName("process_id")]
    public string ProcessId { get; set; } = string.Empty;

    [JsonPropertyName("execution_id")]
    public string? ExecutionId { get; set; }

    [JsonPropertyName("scenario_id")]
    public string? ScenarioId { get; set; }

    [JsonPropertyName("requested_data")]
    public List<RequestedData> RequestedData { get; set; } = new List<RequestedData>();

    /// <summary>
    /// The JSON key must stay "cretentials" to match incoming messages.
    /// </summary>
    [JsonPropertyName("cretentials")]
    public Credentials Credentials { get; set; }

    [JsonPropertyName("robot")]
    public Robot? Robot { get; set; }

    [JsonPropertyName("config")]
    public TaskConfig? Config { get; set; }

    public bool IsValid => ValidationError == null;

    /// <summary>
    /// First validation problem found in this task, or null if the task is valid.
    /// </summary>
    public string? ValidationError
    {
        // Recomputes on every read and prints the error each time, so reading IsValid and then
        // ValidationError prints it twice.
        get
        {
            var error = FindValidationError();
            if (error != null) Console.WriteLine($"taskObject is invalid: {error}");
            return error;
        }
    }

    /// <summary>
    /// Checks in a fixed order and returns only the first failure, so later problems show up only
    /// after earlier ones are fixed.
    /// </summary>
    private string? FindValidationError()
    {
        if (string.IsNullOrEmpty(ProcessId))
            return "process_id is missing";

        if (Credentials == null)
            return "cretentials section is missing";

        if (Credentials.Rdp == null)
            return "cretentials.rdp section is missing";

        if (string.IsNullOrEmpty(Credentials.Rdp.Login))
        {
            return "no robot account: none is configured on this machine (configurator, Robot accounts tab) and the task does not carry one";
        }

        // Accounts assigned by WindowsFlow carry no password in the task, so it is not required here.
        if (!Credentials.Rdp.AssignedByWindowsFlow && string.IsNullOrEmpty(Credentials.Rdp.Password))
            return "cretentials.rdp.password is missing";

        // A resolution of 0 or a negative width or height is rejected, e.g. 1920x0 fails.
        if (Credentials.Rdp.Resolution == null ||
            Credentials.Rdp.Resolution.Width <= 0 ||
            Credentials.Rdp.Resolution.Height <= 0)
            return "cretentials.rdp.resolution is invalid";

        if (Credentials.ObjectStorage == null ||
            string.IsNullOrEmpty(Credentials.ObjectStorage.BaseUrl) ||
            string.IsNullOrEmpty(Credentials.ObjectStorage.Login) ||
            string.IsNullOrEmpty(Credentials.ObjectStorage.Password))
            return "cretentials.objectstorage is incomplete";

        if (Robot == null ||
            string.IsNullOrEmpty(Robot.SourceCodeBucket) ||
            string.IsNullOrEmpty(Robot.ArtifactsBucket))
            return "robot.source_code_bucket or robot.artifacts_bucket is missing";

        return null;
    }

}

#region Credentials

public class Credentials
{
    [JsonPropertyName("rdp")]
    public RDP Rdp { get; set; }

    [JsonPropertyName("objectstorage")]
    public ObjectStorage ObjectStorage { get; set; }
}
/// <summary>
/// Both buckets are required by validation; an empty string counts as missing.
/// </summary>
public class Robot
{
    /// <summary>
    /// Bucket holding the robot source code for this script.
    /// </summary>
    [JsonPropertyName("source_code_bucket")]
    public string SourceCodeBucket { get; set; } = string.Empty;

    // Bucket that run logs and artifacts are uploaded into.
    [JsonPropertyName("artifacts_bucket")]
    public string ArtifactsBucket { get; set; } = string.Empty;
}

#endregion

#region TaskConfig

/// <summary>
/// Stage forecasts as sent in the task config.
/// </summary>
public class TaskConfig
{
    /// <summary>
    /// Per-stage duration forecast in seconds, keyed by canonical stage names
    /// (ProcessStageConverter.ToWireName).
    /// </summary>
    [JsonPropertyName("stage_timeouts_seconds")]
    public Dictionary<string, int> StageTimeoutsSeconds { get; set; } = new Dictionary<string, int>();

    /// <summary>
    /// Forecast for a stage in seconds, or null when none is given.
    /// </summary>
    public int? SecondsFor(ProcessStage stage)
    {
        // A null dictionary can come from JSON "stage_timeouts_seconds": null, which bypasses the
        // initialiser.
        if (StageTimeoutsSeconds == null) return null;
        var key = ProcessStageConverter.ToWireName(stage);
        // Zero or negative values count as no forecast, e.g. {"env_setup": 0} yields null.
        return StageTimeoutsSeconds.TryGetValue(key, out var seconds) && seconds > 0 ? seconds : null;
    }
}

#endregion
