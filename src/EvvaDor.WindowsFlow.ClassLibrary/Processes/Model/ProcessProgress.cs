using EvvaDor.WindowsFlow.ClassLibrary.Model;

namespace EvvaDor.WindowsFlow.ClassLibrary.Processes.Model;

/// <summary>
/// The status_&lt;processId&gt;.json file of one task: the overall state, each CLI phase and the
/// stage the task is in.
/// </summary>
public class ProcessProgress
{
    public EvvaDorTaskStatus OverallStatus { get; set; } = new EvvaDorTaskStatus();
    public EvvaDorTaskStatus? EvvaDorInitStatus { get; set; }
    public EvvaDorTaskStatus? EvvaDorEnvStatus { get; set; }
    public EvvaDorTaskStatus? EvvaDorRunStatus { get; set; }
    public ProcessStage? CurrentStage { get; set; }

    /// <summary>When <see cref="CurrentStage"/> was entered, in Unix milliseconds.</summary>
    public long? CurrentStageChangedAt { get; set; }
}

public class EvvaDorTaskStatus
{
    public EvvaDorTaskState State { get; set; }
    public int ReturnCode { get; set; }
}
