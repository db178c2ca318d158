namespace EvvaDor.WindowsFlow.ClassLibrary.Model;

/// <summary>
/// Outcome of a single task execution. InProgress is the only non-final status; the rest end a task.
/// </summary>
public enum TaskObjectStatus
{
    InProgress,    // Execution is still in progress
    Success,       // Robot run completed with a successful result
    Failed,        // Failure reported by the robot
    /// <summary>
    /// Platform faults are kept apart from Failed and BusinessError so robot results are not blamed
    /// on the platform.
    /// </summary>
    SystemError,   // Unexpected platform error, such as an unhandled exception
    BusinessError, // Robot encountered a business error
    Timeout        // Time ran out before the robot finished
}
