/*
 * Deletes authentication records older than MinimumAge, measured from the TimeProvider's current
 * UTC time. OpenIddict tokens and authorizations are pruned through managers resolved from a fresh
 * Autofac child scope. Stale API usage records and directory account states are then deleted only
 * when their target or owning identity is gone. The four steps run in order, and an exception in
 * one skips the rest and reaches the caller.
 */
using Autofac;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Users;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class MultiMethodTokenPruner(ILifetimeScope lifetimeScope, ApiUsageDatabase apiUsageDatabase, ApiUsageRecorder apiUsageRecorder, DirectoryAccountStateDatabase directoryAccountStateDatabase, IUserDatabase userDatabase, TimeProvider timeProvider)
{
    public static readonly TimeSpan MinimumAge = TimeSpan.FromHours(24);

    public async Task PruneAsync(CancellationToken cancellationToken)
    {
        // The scope is disposed when PruneAsync returns, so dependencies resolved from it last for
        // one run only.
        using var scope = lifetimeScope.BeginLifetimeScope();
        // For example, at 10:00 UTC the threshold is 10:00 UTC one day earlier; only records
        // strictly older than that are candidates.
        var threshold = timeProvider.GetUtcNow() - MinimumAge;

        await scope.Resolve<IOpenIddictTokenManager>().PruneAsync(threshold, cancellationToken).ConfigureAwait(false);
        await scope.Resolve<IOpenIddictAuthorizationManager>().PruneAsync(threshold, cancellationToken).ConfigureAwait(false);
        await PruneApiUsageAsync(threshold.UtcDateTime, cancellationToken).ConfigureAwait(false);
        await PruneDirectoryAccountStatesAsync(threshold.UtcDateTime, cancellationToken).ConfigureAwait(false);
    }

    private async Task PruneDirectoryAccountStatesAsync(DateTime threshold, CancellationToken cancellationToken)
    {
        var oldStates = (await directoryAccountStateDatabase
            .GetAllAsync(cancellationToken)
            .ConfigureAwait(false))
            .Where(a => a.UpdatedUtcTime < threshold)
            .ToArray();

        // Returning early avoids loading every user when nothing is old enough.
        if (oldStates.Length == 0)
        {
            return;
        }

        var users = await userDatabase
            .GetAllUsersAsync(cancellationToken)
            .ConfigureAwait(false);
        // Users whose AuthMethods is null add no identities. Each method becomes a (MethodType,
        // ExternalKey) pair in a hash set for fast lookups.
        var identities = users
            .SelectMany(a => a.AuthMethods ?? new ReadOnlyEquatableList<ServerUserAuthMethod>(Array.Empty<ServerUserAuthMethod>()))
            .Select(a => ValueTuple.Create(a.MethodType, a.ExternalKey))
            .ToHashSet();
        // An old state is kept if any user still holds a method with the same type and key,
        // however old the state is.
        var statesWithoutUsers = oldStates
            .Where(a => !identities.Contains(ValueTuple.Create(a.MethodType, a.ExternalKey)))
            .ToArray();

        if (statesWithoutUsers.Length == 0)
        {
            return;
        }

        await directoryAccountStateDatabase
            .DeleteAsync(statesWithoutUsers, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task PruneApiUsageAsync(DateTime threshold, CancellationToken cancellationToken)
    {
        var usages = (await apiUsageDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => a.LastUsedUtcTime < threshold)
            .ToArray();

        if (usages.Length == 0)
        {
            return;
        }

        // Usages returned here still have an existing target and are kept. Only the rest are
        // deleted.
        var usagesWithExistingTargets = await apiUsageRecorder.WhereTargetExistsAsync(usages, cancellationToken)
            .ConfigureAwait(false);
        // Except uses set semantics, so duplicate entries in usages appear only once in
        // deletedUsages.
        var deletedUsages = usages.Except(usagesWithExistingTargets).ToArray();
        if (deletedUsages.Length == 0)
        {
            return;
        }

        await apiUsageDatabase.DeleteAsync(deletedUsages, cancellationToken).ConfigureAwait(false);
    }
}
