using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Shared;

public static class TaskExtensions
{
    /// <summary>
    /// Lets the task run on without being awaited; its failure is written to the application log.
    /// </summary>
    public static void Forget(this Task task) =>
        task.ContinueWith(t => ApplicationLog.WriteError(t.Exception!.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
}
