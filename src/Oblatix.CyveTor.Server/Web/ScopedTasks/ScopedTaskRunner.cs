using Autofac;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.Web.ScopedTasks;

/// <summary>
/// Begins a lifetime scope of the container for each piece of work and disposes it when the work ends; the work runs
/// in the caller's user context (a background task of a user works as that user), else in the system user context
/// (all permissions, global settings, all tenants).
/// </summary>
public class ScopedTaskRunner(IContainer container, IUserContextScopeFactory userContextScopeFactory, IUserAccessor userAccessor) : IScopedTaskRunner
{
    public Task ExecuteAsync<T>(Func<T, Task> executeAsync, CancellationToken cancellationToken = default) =>
        ExecuteInScopeAsync(scope => executeAsync(scope.Resolve<T>()), cancellationToken);

    public Task ExecuteAsync<T1, T2>(Func<T1, T2, Task> executeAsync, CancellationToken cancellationToken = default) =>
        ExecuteInScopeAsync(scope => executeAsync(scope.Resolve<T1>(), scope.Resolve<T2>()), cancellationToken);

    private async Task ExecuteInScopeAsync(Func<ILifetimeScope, Task> executeAsync, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var userContextScope = userAccessor.HasValue ? null : userContextScopeFactory.CreateSystem();
        await using var scope = container.BeginLifetimeScope();
        await executeAsync(scope).ConfigureAwait(false);
    }
}
