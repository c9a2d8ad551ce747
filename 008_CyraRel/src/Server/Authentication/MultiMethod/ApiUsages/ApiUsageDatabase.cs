/*
 * Keeps one API usage record per (Type, TargetId) pair in a cached document database, and merges
 * incoming usages so that a stored last-used time only moves forward. Configure must run first,
 * because it builds the underlying database that every read and write goes through. Writes share
 * one async lock and read the current stored state before they build their commands.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Profiling;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;

public class ApiUsageDatabase: IDocumentDatabase
{
    private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
    /// <summary>
    /// Stays null until Configure assigns it, so no other member works before that call.
    /// </summary>
    private DocumentDatabaseWithCaching<ApiUsage, string, ApiUsageDocument> _documentDatabase;
    /// <summary>
    /// Serializes read-then-write sequences, so two writers in this instance cannot act on the same
    /// snapshot.
    /// </summary>
    private readonly AsyncLock _writeLock = new();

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

        var actualUsages = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // ToDictionary throws if two stored usages share a (Type, TargetId), but the document id
        // is built from that pair.
        var actualUsageByTypeAndTargetId = actualUsages.ToDictionary(a => (a.Type, a.TargetId));
        
        var batch = new List<DocumentDatabaseBatchCommand<ApiUsage>>();

        foreach (var usage in usages)
        {
            if (!actualUsageByTypeAndTargetId.TryGetValue((usage.Type, usage.TargetId), out var actualUsage))
            {
                // The Timestamp is cleared for new records, so the computed-timestamp setup in
                // Configure gets null and creates a fresh RandomSequence.
                batch.Add(DocumentDatabaseBatchCommand.Create(usage with { Timestamp = null }));
            }
            else if (actualUsage.LastUsedUtcTime < usage.LastUsedUtcTime)
            {
                // An incoming 10:05 over a stored 10:00 updates the record, while an equal or
                // older time adds nothing. The stored record is the base, so its Timestamp and
                // UserId are kept.
                batch.Add(DocumentDatabaseBatchCommand.Update(actualUsage with { LastUsedUtcTime = usage.LastUsedUtcTime }));
            }
        }

        // Skips the database call when no usage is new or newer.
        if (batch.Count > 0)
        {
            await _documentDatabase.ExecuteBatchAsync(batch.ToArray(), cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task DeleteAsync(string type, string targetId, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ApiUsageDatabase.Delete");
        using var writeLock = await _writeLock.LockAsync(cancellationToken).ConfigureAwait(false);

        // Looks up directly by the same "type/targetId" id that Configure computes, instead of
        // scanning all usages.
        var actualUsage = await _documentDatabase.GetSingleAsync(ApiUsageDocument.CreateId(type, targetId), cancellationToken).ConfigureAwait(false);
        if (actualUsage != null)
        {
            await _documentDatabase.DeleteAsync(actualUsage, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Deletes usages that match the given (Type, TargetId) pairs.
    /// </summary>
    /// <returns>The number of deleted usages.</returns>
    public async Task<long> DeleteAsync(IReadOnlyCollection<ApiUsage> usages, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ApiUsageDatabase.DeleteMany");

        // The set makes each predicate check a hash lookup, and duplicate input pairs collapse
        // into one.
        var targets = usages.Select(a => (a.Type, a.TargetId)).ToHashSet();
        var deleteCount = await DeleteWhereAsync(a => targets.Contains((a.Type, a.TargetId)), cancellationToken).ConfigureAwait(false);
        return deleteCount;
    }

    /// <summary>
    /// Deletes all usages with the specified <c>userId</c>.
    /// </summary>
    /// <returns>The number of deleted usages.</returns>
    public async Task<long> DeleteByUserIdAsync(int userId, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("ApiUsageDatabase.DeleteByUserId");

        var deleteCount = await DeleteWhereAsync(a => a.UserId == userId, cancellationToken).ConfigureAwait(false);
        return deleteCount;
    }

    /// <summary>
    /// Takes the write lock itself, then filters the full in-memory set and deletes all matches in
    /// one batch. The returned count is the number of delete commands sent.
    /// </summary>
    private async Task<long> DeleteWhereAsync(Func<ApiUsage, bool> predicate, CancellationToken cancellationToken)
    {
        using var writeLock = await _writeLock.LockAsync(cancellationToken).ConfigureAwait(false);
        var usages = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        var commands = usages
            .Where(predicate)
            .Select(DocumentDatabaseBatchCommand.Delete)
            .ToArray();

        if (commands.Length == 0)
        {
            return 0;
        }

        await _documentDatabase.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
        return commands.Length;
    }

    /// <summary>
    /// Type, TargetId, UserId and Timestamp are left out of the serialized body. They travel as the
    /// document id, owner and timestamp metadata, and SetUpdateDocumentMetadata puts them back when
    /// a document is read.
    /// </summary>
    void IDocumentDatabase.Configure()
    {
        var documentConfiguration = DocumentConfiguration.Create<ApiUsageDocument>()
            .SetDocumentType("ApiUsage")
            .SetComputedId(a => ApiUsageDocument.CreateId(a.Type, a.TargetId))
            .DoNotSerialize(d => d.Type)
            .DoNotSerialize(d => d.TargetId)

            .SetComputedOwner(a => a.UserId != null ? AuthDocumentOwnerHelper.CreateOwner(a.UserId.Value) : null)
            .DoNotSerialize(d => d.UserId)

            .SetComputedTimestamp(a => a.Timestamp?.Format(), a => (a == null ? RandomSequence.CreateNew() : RandomSequence.Parse(a).Next()).Format())
            .DoNotSerialize(d => d.Timestamp)

            .SetUpdatedUtcTime(d => d.UpdatedUtcTime, isEnabled: false)
            .SetUpdateDocumentMetadata((d, m) =>
            {
                // Splits at the first '/', so the id "key/a/b" gives type "key" and targetId
                // "a/b".
                var (type, targetId) = ApiUsageDocument.ParseId(m.Id);
                // A null owner maps back to a null UserId; otherwise the owner string is parsed as
                // an invariant-culture integer.
                return d with
                {
                    Type = type,
                    TargetId = targetId,
                    UserId = m.Owner != null ? int.Parse(m.Owner, CultureInfo.InvariantCulture) : null,
                    Timestamp = RandomSequence.Parse(m.Timestamp),
                    UpdatedUtcTime = m.UpdatedUtcTime
                };
            });

        // Ids are the "type/targetId" string in both directions. An entity's Timestamp must be set
        // by the time it is passed here.
        _documentDatabase = _documentDatabaseFactory.Create<ApiUsage, string, ApiUsageDocument>(DocumentDatabaseWithCachingConfiguration.Create<ApiUsage, string, ApiUsageDocument>(
            documentConfiguration,
            d => d.CreateApiUsage(),
            id => id,
            ApiUsageDocument.Create,
            id => id,
            e => ApiUsageDocument.CreateId(e.Type, e.TargetId),
            e => e.Timestamp.MustNotBeNull(),
            e => e.UpdatedUtcTime,
            TimeSpan.FromMinutes(5)
        ));
    }
}
