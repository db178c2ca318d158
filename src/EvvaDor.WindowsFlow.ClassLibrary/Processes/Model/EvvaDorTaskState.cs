/*
 * Task states: None, Started, Completed and Failed, declared in that order.
 */
namespace EvvaDor.WindowsFlow.ClassLibrary.Processes.Model;

public enum EvvaDorTaskState
{
    None,
    Started,
    Completed,
    Failed
}
