/*
 * Buffers the latest use time per token or client in memory and persists it on flush. Record calls
 * keep a single pending entry per type and target, holding the later timestamp. GetAllAsync merges
 * the persisted usages with the pending ones. FlushAsync saves a snapshot and removes only the
 * entries it saved. Both paths drop usages whose token or application no longer exists.
 */
using System.Collections.Concurrent;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;

public class ApiUsageRecorder(
    ApiUsageDatabase apiUsageDatabase,
    ApiTokenDatabase apiTokenDatabase,
    AuthApplicationDatabase applicationDatabase,
    TimeProvider timeProvider)
{
    private readonly ApiUsageDatabase _apiUsageDatabase = apiUsageDatabase;
    private readonly ApiTokenDatabase _apiTokenDatabase = apiTokenDatabase;
    private readonly AuthApplicationDatabase _applicationDatabase = applicationDatabase;
    private readonly TimeProvider _timeProvider = timeProvider;
    /// <summary>
    /// Keyed by type and target id, so each target holds at most one pending usage.
    /// </summary>
    private readonly ConcurrentDictionary<(string Type, string TargetId), ApiUsage> _pendingUsages = new();

    public void RecordToken(ApiToken token)
    {
        Record(ApiUsage.CreateForToken(token, _timeProvider.GetUtcDateTimeNow()));
    }

    public void RecordClient(string clientId)
    {
        // The "cyvetorclient" client id is never recorded.
        if (clientId != "cyvetorclient")
        {
            Record(ApiUsage.CreateForClient(clientId, _timeProvider.GetUtcDateTimeNow()));
        }
    }

    public async Task<IReadOnlyList<ApiUsage>> GetAllAsync(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(ApiUsageRecorder) + ".GetAll");

        var persistedUsages = await _apiUsageDatabase.GetAllAsync(cancellationToken);
        // Assumes one persisted row per type and target; a duplicate key would make ToDictionary
        // throw.
        var usagesByTarget = persistedUsages.ToDictionary(u => (u.Type, u.TargetId));
        foreach (var pendingUsage in _pendingUsages.Values)
        {
            var target = (pendingUsage.Type, pendingUsage.TargetId);
            // A pending usage wins when it is absent from storage or newer; for example, a pending
            // 10:00 replaces a persisted 09:00 but not a persisted 11:00.
            if (!usagesByTarget.TryGetValue(target, out var persistedUsage) ||
                persistedUsage.LastUsedUtcTime < pendingUsage.LastUsedUtcTime)
            {
                usagesByTarget[target] = pendingUsage;
            }
        }

        // Skip usages whose token or application no longer exists.
        return await WhereTargetExistsAsync(usagesByTarget.Values, cancellationToken);
    }

    // Recording runs concurrently with flushing, so work from a snapshot
    // and remove exactly what was flushed to keep concurrent adds intact.
    public async Task FlushAsync(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(ApiUsageRecorder) + ".Flush");

        // Snapshot of the keys and values; records added after this point wait for the next flush.
        var pendingUsages = _pendingUsages.ToArray();
        if (pendingUsages.Length == 0)
        {
            return;
        }

        var usages = await WhereTargetExistsAsync(pendingUsages.Select(p => p.Value), cancellationToken);
        // If saving throws, nothing is removed, and the same usages are retried on the next flush.
        await _apiUsageDatabase.SaveAsync(usages, cancellationToken);

        foreach (var pendingUsage in pendingUsages)
        {
            // Removes the entry only while its value still equals the snapshot, so a newer usage
            // recorded during the flush stays pending.
            _pendingUsages.TryRemove(pendingUsage);
        }
    }

    public async Task<ApiUsage[]> WhereTargetExistsAsync(IEnumerable<ApiUsage> usages, CancellationToken cancellationToken)
    {
        var tokens = await _apiTokenDatabase.GetAllAsync(cancellationToken);
        var tokenIds = tokens.Select(t => t.Id.MustNotBeNull("t.Id")).ToHashSet();

        var applications = await _applicationDatabase.GetAllAsync(cancellationToken);
        var clientIds = applications.Select(a => a.ClientId.MustNotBeNull("a.ClientId")).ToHashSet();

        // The "token" type is checked against token ids, and every other type against application
        // client ids.
        return usages.Where(u => (u.Type == "token" ? tokenIds : clientIds).Contains(u.TargetId)).ToArray();
    }

    private void Record(ApiUsage usage)
    {
        // On a collision, the usage with the later time is kept; a tie keeps the existing entry.
        _pendingUsages.AddOrUpdate(
            (usage.Type, usage.TargetId),
            usage,
            (_, pendingUsage) => pendingUsage.LastUsedUtcTime < usage.LastUsedUtcTime ? usage : pendingUsage);
    }
}
