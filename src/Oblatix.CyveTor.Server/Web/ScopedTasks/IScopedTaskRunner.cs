namespace Oblatix.CyveTor.Server.Web.ScopedTasks;

/// <summary>
/// Runs work outside of a web request, e.g. in a background task: in its own lifetime scope, with the services it
/// needs resolved from that scope, as the system user.
/// </summary>
public interface IScopedTaskRunner
{
    Task ExecuteAsync<T>(Func<T, Task> executeAsync, CancellationToken cancellationToken = default);

    Task ExecuteAsync<T1, T2>(Func<T1, T2, Task> executeAsync, CancellationToken cancellationToken = default);
}
