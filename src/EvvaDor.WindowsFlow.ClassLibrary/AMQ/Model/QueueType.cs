/*
 * Kinds of queue a listener can be set up for: tasks or status.
 */
namespace EvvaDor.WindowsFlow.ClassLibrary.AMQ.Model
{
    public enum QueueType
    {
        Tasks,
        Status,
    }
}
