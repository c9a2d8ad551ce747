/*
 * Deletes authentication records older than a fixed 24-hour cutoff. PruneAsync computes one
 * threshold from the time provider and passes it first to the OpenIddict token and authorization
 * managers, then to two local passes over API usage records and directory account states. Each
 * local pass loads every record and keeps those older than the threshold as candidates. It then
 * spares any candidate that is still referenced: usages whose target the recorder reports as
 * existing, and states whose method type and external key are still bound to some user. Only the
 * remaining candidates are deleted, and nothing is written when none remain.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Users;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class MultiMethodTokenPruner
{
    public static readonly TimeSpan MinimumAge = TimeSpan.FromHours(24);

    private readonly ILifetimeScope _lifetimeScope;
    private readonly ApiUsageDatabase _apiUsageDatabase;
    private readonly ApiUsageRecorder _apiUsageRecorder;
    private readonly DirectoryAccountStateDatabase _directoryAccountStateDatabase;
    private readonly IUserDatabase _userDatabase;
    private readonly TimeProvider _timeProvider;

    public MultiMethodTokenPruner(
        ILifetimeScope lifetimeScope,
        ApiUsageDatabase apiUsageDatabase,
        ApiUsageRecorder apiUsageRecorder,
        DirectoryAccountStateDatabase directoryAccountStateDatabase,
        IUserDatabase userDatabase,
        TimeProvider timeProvider)
    {
        _lifetimeScope = lifetimeScope;
        _apiUsageDatabase = apiUsageDatabase;
        _apiUsageRecorder = apiUsageRecorder;
        _directoryAccountStateDatabase = directoryAccountStateDatabase;
        _userDatabase = userDatabase;
        _timeProvider = timeProvider;
    }

    public async Task PruneAsync(CancellationToken cancellationToken)
    {
        // The OpenIddict managers are resolved from a fresh child scope, which is disposed when
        // the run ends, rather than being injected through the constructor.
        using var scope = _lifetimeScope.BeginLifetimeScope();

        // Example: a run at 12:00 UTC gives a threshold of 12:00 UTC the previous day, so records
        // last touched before then become candidates.
        var threshold = _timeProvider.GetUtcNow() - MinimumAge;

        var tokenManager = scope.Resolve<IOpenIddictTokenManager>();
        var authorizationManager = scope.Resolve<IOpenIddictAuthorizationManager>();

        await tokenManager.PruneAsync(threshold, cancellationToken: cancellationToken).ConfigureAwait(false);
        await authorizationManager.PruneAsync(threshold, cancellationToken: cancellationToken).ConfigureAwait(false);

        // The local passes receive the same instant as a UTC DateTime, so all four passes share
        // one cutoff.
        await PruneApiUsageAsync(threshold.UtcDateTime, cancellationToken).ConfigureAwait(false);
        await PruneDirectoryAccountStatesAsync(threshold.UtcDateTime, cancellationToken).ConfigureAwait(false);
    }

    private async Task PruneDirectoryAccountStatesAsync(DateTime threshold, CancellationToken cancellationToken)
    {
        var allStates = await _directoryAccountStateDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // The comparison is strictly older, so a state updated exactly at the threshold is kept.
        var oldStates = allStates.Where(s => s.UpdatedUtcTime < threshold).ToArray();
        if (oldStates.Length == 0)
            return;

        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // Users with null AuthMethods contribute no pairs. The pairs go into a hash set, so
        // checking each old state costs a single lookup.
        var identities = users
            .SelectMany(u => u.AuthMethods ?? new ReadOnlyEquatableList<ServerUserAuthMethod>([]))
            .Select(m => (m.MethodType, m.ExternalKey))
            .ToHashSet();

        // A state that still matches some user's method type and external key survives, however
        // old it is.
        DirectoryAccountState[] toDelete = oldStates
            .Where(s => !identities.Contains((s.MethodType, s.ExternalKey)))
            .ToArray();

        if (toDelete.Length > 0)
            await _directoryAccountStateDatabase.DeleteAsync(toDelete, cancellationToken).ConfigureAwait(false);
    }

    private async Task PruneApiUsageAsync(DateTime threshold, CancellationToken cancellationToken)
    {
        var allUsages = await _apiUsageDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // As with states, a usage last used exactly at the threshold is kept.
        var oldUsages = allUsages.Where(u => u.LastUsedUtcTime < threshold).ToArray();
        if (oldUsages.Length == 0)
            return;

        var activeUsages = await _apiUsageRecorder.WhereTargetExistsAsync(oldUsages, cancellationToken).ConfigureAwait(false);
        // Except compares items by ApiUsage equality and yields distinct items, so every usage the
        // recorder returned as still having a target is kept.
        ApiUsage[] toDelete = oldUsages.Except(activeUsages).ToArray();
        if (toDelete.Length > 0)
            await _apiUsageDatabase.DeleteAsync(toDelete, cancellationToken).ConfigureAwait(false);
    }
}
