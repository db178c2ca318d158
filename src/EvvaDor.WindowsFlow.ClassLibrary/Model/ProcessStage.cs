namespace EvvaDor.WindowsFlow.ClassLibrary.Model;

/// <summary>
/// Lifecycle of a single script execution, in order. Stages are declared in execution order, so
/// comparing values compares progress through the run.
/// </summary>
public enum ProcessStage
{
    Accepted,                // task parsed and validated, handed to a worker
    WaitingForSlot,          // waiting for a free slot
    PreparingRuntime,        // preparing the runtime
    SessionStarting,         // starting the session for the run
    FetchingSources,         // downloading the script's sources from object storage
    EnvSetup,                // environment build
    RobotRunning,            // the robot is running
    UploadingArtifacts,      // uploading report/artifacts
    Cleanup                  // cleanup
}
