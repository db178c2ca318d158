/*
 * Describes the JSON status message a task's events are reported with: ids of the process,
 * execution, scenario and operator, then status, stage, free text and start and end times. Status
 * and Stage go through converters, so they are written under wire names rather than enum names.
 */
using System.Text.Json.Serialization;
using EvvaDor.WindowsFlow.ClassLibrary.Model;

namespace EvvaDor.WindowsFlow.ClassLibrary.AMQ.Model;

/// <summary>
/// The status message a task's events are reported with; property names follow the wire format.
/// </summary>
public class TaskObjectResult
{
    [JsonPropertyName("process_id")]
    public string? ProcessId { get; set; }

    [JsonPropertyName("execution_id")]
    public string? ExecutionId { get; set; }

    [JsonPropertyName("scenario_id")]
    public string? ScenarioId { get; set; }

    [JsonPropertyName("operator_id")]
    public string? OperatorId { get; set; }

    [JsonPropertyName("status")]
    [JsonConverter(typeof(TaskObjectStatusConverter))]
    public TaskObjectStatus Status { get; set; }

    /// <summary>
    /// Stage is written through ProcessStageConverter, which turns the enum name into lower snake
    /// case, so EnvSetup becomes "env_setup".
    /// </summary>
    [JsonPropertyName("stage")]
    [JsonConverter(typeof(ProcessStageConverter))]
    public ProcessStage? Stage { get; set; }

    [JsonPropertyName("stage_detail")]
    public string? StageDetail { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("process_start_time")]
    public long? ProcessStartTime { get; set; }

    [JsonPropertyName("process_end_time")]
    public long? ProcessEndTime { get; set; }
}
