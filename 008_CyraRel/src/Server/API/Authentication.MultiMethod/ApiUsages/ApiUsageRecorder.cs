/*
 * Tracks when each API token and client application was last used, buffering usage in memory and
 * writing it to ApiUsageDatabase on flush. Recording keeps only the newest usage per type and
 * target. GetAllAsync merges stored and pending usage for reading, while FlushAsync saves a
 * snapshot and then removes it. Both pass through WhereTargetExistsAsync, so usage of tokens or
 * applications no longer in their databases is dropped.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using System.Collections.Concurrent;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;

public class ApiUsageRecorder {

    private readonly ApiUsageDatabase _apiUsageDatabase;
    private readonly ApiTokenDatabase _apiTokenDatabase;
    private readonly AuthApplicationDatabase _applicationDatabase;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// One pending entry per (Type, TargetId), written by request threads and read by the flusher
    /// at the same time, hence the concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<(string Type, string TargetId), ApiUsage> _pendingUsages = new();

    public ApiUsageRecorder (
        ApiUsageDatabase apiUsageDatabase,
        ApiTokenDatabase apiTokenDatabase,
        AuthApplicationDatabase applicationDatabase,
        TimeProvider timeProvider) {
        _apiUsageDatabase = apiUsageDatabase;
        _apiTokenDatabase = apiTokenDatabase;
        _applicationDatabase = applicationDatabase;
        _timeProvider = timeProvider;
    }

    public void RecordToken (ApiToken token) => Record(ApiUsage.CreateForToken(token, _timeProvider.GetUtcDateTimeNow()));

    public void RecordClient (string clientId) {
        // This client id is never recorded.
        if (clientId != "cyvetorclient") {
            Record(ApiUsage.CreateForClient(clientId, _timeProvider.GetUtcDateTimeNow()));
        }
    }

    public async Task<IReadOnlyList<ApiUsage>> GetAllAsync (CancellationToken cancellationToken) {
        using var _ = Profiler.Task("ApiUsageRecorder.GetAll");
        var usages = await _apiUsageDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Throws if two stored rows share a type and target.
        var usagesToKeep = usages.ToDictionary(a => (a.Type, a.TargetId));
        foreach (var pendingUsage in _pendingUsages.Values) {
            var key = (pendingUsage.Type, pendingUsage.TargetId);
            // A pending entry wins only when newer: stored 09:00 and pending 09:05 gives 09:05,
            // while a pending 08:55 leaves 09:00.
            if (!usagesToKeep.TryGetValue(key, out var usage) || usage.LastUsedUtcTime < pendingUsage.LastUsedUtcTime) {
                usagesToKeep[key] = pendingUsage;
            }
        }
        return await WhereTargetExistsAsync(usagesToKeep.Values, cancellationToken).ConfigureAwait(false);
    }

    public async Task FlushAsync (CancellationToken cancellationToken) {
        using var _ = Profiler.Task("ApiUsageRecorder.Flush");
        // Works on a snapshot so usage recorded during the save is not lost.
        var pendingUsages = _pendingUsages.ToArray();
        if (pendingUsages.Length == 0) {
            return;
        }
        var usages = await WhereTargetExistsAsync(pendingUsages.Select(a => a.Value), cancellationToken).ConfigureAwait(false);
        await _apiUsageDatabase.SaveAsync(usages, cancellationToken).ConfigureAwait(false);
        // If saving throws, nothing is removed and the usages stay pending. TryRemove with the key
        // and value pair removes an entry only if it still holds the snapshot value, so a newer
        // usage recorded meanwhile survives for the next flush. Entries filtered out for a missing
        // target are removed as well.
        foreach (var usage in pendingUsages) {
            _pendingUsages.TryRemove(usage);
        }
    }

    public async Task<ApiUsage[]> WhereTargetExistsAsync (IEnumerable<ApiUsage> usages, CancellationToken cancellationToken) {
        var tokens = await _apiTokenDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var tokenIds = tokens.Select(t => t.Id.MustNotBeNull()).ToHashSet();
        var applications = await _applicationDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var clientIds = applications.Select(a => a.ClientId.MustNotBeNull()).ToHashSet();
        // Usage typed "token" is checked against token ids; any other type is checked against
        // client ids.
        return usages.Where(a => (a.Type == "token" ? tokenIds : clientIds).Contains(a.TargetId)).ToArray();
    }

    /// <summary>
    /// Keeps the later of the two times; on a tie the existing entry stays.
    /// </summary>
    private void Record (ApiUsage usage) =>
        _pendingUsages.AddOrUpdate((usage.Type, usage.TargetId), usage, (_, existing) => existing.LastUsedUtcTime < usage.LastUsedUtcTime ? usage : existing);

}
