/*
 * Run outcomes: Running, the success, failure and error kinds, Timeout and Interrupted.
 */
namespace EvvaDor.WindowsFlow.ClassLibrary;

public enum RunOutcome
{
    Running,
    Success,
    Failed,
    SystemError,
    Timeout,
    BusinessError,
    Interrupted
}
