namespace EvvaDor.WindowsFlow.ClassLibrary.Model;

/// <summary>
/// Writes a <see cref="TaskObjectStatus"/> under the platform's status name (SUCCESS, FAILED,
/// SYSTEM_ERROR, TIMEOUT, BUSINESS_ERROR, IN_PROGRESS).
/// </summary>
public class TaskObjectStatusConverter() : WireNameConverter<TaskObjectStatus>(ToWireName)
{
    public static string ToWireName(TaskObjectStatus status) => status switch
    {
        TaskObjectStatus.InProgress => "IN_PROGRESS",
        TaskObjectStatus.Success => "SUCCESS",
        TaskObjectStatus.Failed => "FAILED",
        TaskObjectStatus.SystemError => "SYSTEM_ERROR",
        TaskObjectStatus.BusinessError => "BUSINESS_ERROR",
        TaskObjectStatus.Timeout => "TIMEOUT",
        _ => status.ToString().ToUpperInvariant(),
    };
}
