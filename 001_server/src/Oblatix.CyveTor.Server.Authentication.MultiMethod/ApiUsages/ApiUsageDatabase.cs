/*
 * Stores API usage records as documents in a cached document database, where each record is keyed
 * by its Type and TargetId. Configure builds that database, so it must run before any other method
 * is called. Each write first takes one shared async lock, then reads the current records, then
 * sends batch commands. Because of that lock, read-compare-write sequences in this instance never
 * interleave. Save only adds records for new keys or moves LastUsedUtcTime forward, and deletes
 * remove only records that are already stored.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;

public class ApiUsageDatabase : IDocumentDatabase
{
    private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
    private readonly AsyncLock _writeLock = new();
    /// <summary>
    /// Null until Configure assigns it; any read or write before that fails.
    /// </summary>
    private DocumentDatabaseWithCaching<ApiUsage, string, ApiUsageDocument> _documentDatabase = null!;

    public ApiUsageDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory)
    {
        _documentDatabaseFactory = documentDatabaseFactory;
    }

    public async Task<IReadOnlyList<ApiUsage>> GetAllAsync(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ApiUsageDatabase.GetAll");

        return await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveAsync(IReadOnlyCollection<ApiUsage> usages, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ApiUsageDatabase.Save");

        using var writeLock = await _writeLock.LockAsync(cancellationToken).ConfigureAwait(false);

        var existing = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Keys use the same Type/TargetId pair the document id is computed from, so each stored
        // record has its own key; ToDictionary would throw on a repeated key.
        var existingByKey = existing.ToDictionary(u => (u.Type, u.TargetId));

        var commands = new List<DocumentDatabaseBatchCommand<ApiUsage>>();
        foreach (var usage in usages)
        {
            // A usage with an unknown key is created with Timestamp cleared, so the configured
            // timestamp function makes a fresh sequence for it. A known key is updated only when
            // the incoming time is later. For example, stored 10:00 and incoming 10:05 updates the
            // record to 10:05, while incoming 09:55 adds no command.
            if (!existingByKey.TryGetValue((usage.Type, usage.TargetId), out var existingUsage))
                commands.Add(DocumentDatabaseBatchCommand.Create(usage with { Timestamp = null }));
            else if (existingUsage.LastUsedUtcTime < usage.LastUsedUtcTime)
                commands.Add(DocumentDatabaseBatchCommand.Update(existingUsage with { LastUsedUtcTime = usage.LastUsedUtcTime }));
        }

        // Skips the batch call entirely when nothing was new or newer.
        if (commands.Count > 0)
            await _documentDatabase.ExecuteBatchAsync(commands.ToArray(), cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(string type, string targetId, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ApiUsageDatabase.Delete");

        using var writeLock = await _writeLock.LockAsync(cancellationToken).ConfigureAwait(false);

        // Looks up by the computed "type/targetId" id; a missing record is not an error and
        // deletes nothing.
        var existing = await _documentDatabase.GetSingleAsync(ApiUsageDocument.CreateId(type, targetId), cancellationToken).ConfigureAwait(false);
        if (existing != null)
            await _documentDatabase.DeleteAsync(existing, cancellationToken).ConfigureAwait(false);
    }

    public async Task<long> DeleteAsync(IReadOnlyCollection<ApiUsage> usages, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ApiUsageDatabase.DeleteMany");

        // The set collapses repeated pairs, and the returned count is the number of stored records
        // removed, not the size of the input.
        var targets = usages.Select(u => (u.Type, u.TargetId)).ToHashSet();

        return await DeleteWhereAsync(u => targets.Contains((u.Type, u.TargetId)), cancellationToken).ConfigureAwait(false);
    }

    public async Task<long> DeleteByUserIdAsync(int userId, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("ApiUsageDatabase.DeleteByUserId");

        return await DeleteWhereAsync(u => u.UserId == userId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads every record and filters in memory under the write lock. It returns 0 without calling
    /// the database when nothing matches; otherwise it deletes all matches in one batch and returns
    /// their number.
    /// </summary>
    private async Task<long> DeleteWhereAsync(Func<ApiUsage, bool> predicate, CancellationToken cancellationToken)
    {
        using var writeLock = await _writeLock.LockAsync(cancellationToken).ConfigureAwait(false);

        var existing = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var deleteCommands = existing.Where(predicate).Select(DocumentDatabaseBatchCommand.Delete).ToArray();
        if (deleteCommands.Length == 0)
            return 0;

        await _documentDatabase.ExecuteBatchAsync(deleteCommands, cancellationToken).ConfigureAwait(false);
        return deleteCommands.Length;
    }

    /// <summary>
    /// Type, TargetId, UserId and Timestamp are kept out of the serialized body. They travel as the
    /// document id, owner and timestamp metadata instead, and SetUpdateDocumentMetadata puts them
    /// back on each read. An owner is set only when UserId has a value.
    /// </summary>
    void IDocumentDatabase.Configure()
    {
        var configuration = DocumentConfiguration.Create<ApiUsageDocument>()
            .SetDocumentType("ApiUsage")
            .SetComputedId(d => ApiUsageDocument.CreateId(d.Type, d.TargetId))
            .DoNotSerialize(d => d.Type)
            .DoNotSerialize(d => d.TargetId)
            .SetComputedOwner(d => d.UserId.HasValue ? AuthDocumentOwnerHelper.CreateOwner(d.UserId.Value) : null)
            .DoNotSerialize(d => d.UserId)
            .SetComputedTimestamp(d => d.Timestamp?.Format(), t => t == null ? RandomSequence.CreateNew().Format() : RandomSequence.Parse(t).Next().Format())
            .DoNotSerialize(d => d.Timestamp)
            .SetUpdatedUtcTime(d => d.UpdatedUtcTime, serialize: false)
            .SetUpdateDocumentMetadata((d, dm) =>
            {
                // Rebuilds Type and TargetId from the id and reads the owner back as an
                // invariant-culture integer, mirroring how they were written.
                var (type, targetId) = ApiUsageDocument.ParseId(dm.Id);
                return d with
                {
                    Type = type,
                    TargetId = targetId,
                    UserId = dm.Owner is not null ? int.Parse(dm.Owner, System.Globalization.CultureInfo.InvariantCulture) : null,
                    Timestamp = RandomSequence.Parse(dm.Timestamp),
                    UpdatedUtcTime = dm.UpdatedUtcTime,
                };
            });

        // Entities convert through ApiUsageDocument both ways, use the document id as the key, and
        // are cached with a five-minute interval.
        _documentDatabase = _documentDatabaseFactory.Create<ApiUsage, string, ApiUsageDocument>(
            DocumentDatabaseWithCachingConfiguration.Create<ApiUsage, string, ApiUsageDocument>(
                configuration,
                d => d.CreateApiUsage(),
                id => id,
                ApiUsageDocument.Create,
                id => id,
                e => ApiUsageDocument.CreateId(e.Type, e.TargetId),
                e => e.Timestamp.MustNotBeNull("e.Timestamp"),
                e => e.UpdatedUtcTime,
                cacheInterval: TimeSpan.FromMinutes(5)));
    }
}
