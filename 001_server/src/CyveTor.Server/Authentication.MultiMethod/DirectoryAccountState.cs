/*
 * Keeps directory account state, one record per method type and external key, in a cached document
 * database, with optimistic concurrency on a timestamp. The record is immutable: callers derive
 * changed copies with UpdateAccountStatus and pass them to SaveAsync, which compares the stored
 * timestamp with the caller's and throws on mismatch. Configure must run before any other method,
 * because it creates the database every method dereferences. The document id is built from method
 * type and external key, and those fields plus the timestamp come back from document metadata on
 * read instead of being serialized.
 */
using System.Collections.Concurrent;
using System.Data;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public record DirectoryAccountState(
    string MethodType,
    string ExternalKey,
    DateTime? LastSyncAttemptUtcTime,
    DateTime? LastSyncUtcTime,
    string? LastSyncError,
    string? AccountStatus,
    string? AccountStatusReason,
    DateTime? AccountStatusChangedUtcTime,
    RandomSequence? Timestamp,
    DateTime UpdatedUtcTime)
{
    /// <summary>
    /// Timestamp starts null, so SaveAsync passes its check only when no stored state exists yet,
    /// and then creates the record.
    /// </summary>
    public static DirectoryAccountState CreateNew(string methodType, string externalKey) =>
        new(methodType, externalKey, null, null, null, null, null, null, null, default);

    /// <summary>
    /// Returns the same instance when neither status nor reason changed, so
    /// AccountStatusChangedUtcTime keeps the time of the last real change; setting "blocked" twice
    /// keeps the first time.
    /// </summary>
    public DirectoryAccountState UpdateAccountStatus(string? accountStatus, string? accountStatusReason, DateTime utcNow) =>
        accountStatus == AccountStatus && accountStatusReason == AccountStatusReason
            ? this
            : this with { AccountStatus = accountStatus, AccountStatusReason = accountStatusReason, AccountStatusChangedUtcTime = utcNow };

    /// <summary>
    /// Only the exact value "blocked" makes the account unusable; null or any other status counts
    /// as usable.
    /// </summary>
    public bool IsUsable => AccountStatus != "blocked";
}

public class DirectoryAccountStateDatabase : IDocumentDatabase
{
    private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
    /// <summary>
    /// Null until Configure runs; each method dereferences it with the null-forgiving operator.
    /// </summary>
    private DocumentDatabaseWithCaching<DirectoryAccountState, string, DirectoryAccountStateDocument>? _documentDatabase;

    public DirectoryAccountStateDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory)
    {
        _documentDatabaseFactory = documentDatabaseFactory;
    }

    public async Task<DirectoryAccountState?> GetAsync(string methodType, string externalKey, CancellationToken cancellationToken)
    {
        using var profilerHandle = Profiler.Task("DirectoryAccountStateDatabase.Get");
        return await _documentDatabase!.GetSingleAsync(DirectoryAccountStateDocument.CreateId(methodType, externalKey), cancellationToken).ConfigureAwait(false);
    }

    public async Task<DirectoryAccountState[]> GetAllAsync(CancellationToken cancellationToken)
    {
        using var profilerHandle = Profiler.Task("DirectoryAccountStateDatabase.GetAll");
        return await _documentDatabase!.GetAllAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<DirectoryAccountState> SaveAsync(DirectoryAccountState state, CancellationToken cancellationToken)
    {
        using var profilerHandle = Profiler.Task("DirectoryAccountStateDatabase.Save");
        var id = GetId(state);
        var existingState = await _documentDatabase!.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
        // Both null means a new record. If the caller read timestamp X but the store now holds Y,
        // another writer saved in between and this save is rejected; a fresh state for an existing
        // key fails the same way.
        if (existingState?.Timestamp != state.Timestamp)
            throw new DBConcurrencyException($"The directory account state '{id}' changed.");

        if (existingState == null)
            return await _documentDatabase.CreateAsync(state, cancellationToken).ConfigureAwait(false);

        return await _documentDatabase.UpdateAsync(state, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(string methodType, string externalKey, CancellationToken cancellationToken)
    {
        using var profilerHandle = Profiler.Task("DirectoryAccountStateDatabase.Delete");
        var state = await _documentDatabase!.GetSingleAsync(DirectoryAccountStateDocument.CreateId(methodType, externalKey), cancellationToken).ConfigureAwait(false);
        if (state != null)
            await _documentDatabase.DeleteAsync(state, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes every given state in one batch, without first looking each one up as the single-key
    /// overload does.
    /// </summary>
    public async Task DeleteAsync(IReadOnlyCollection<DirectoryAccountState> states, CancellationToken cancellationToken)
    {
        using var profilerHandle = Profiler.Task("DirectoryAccountStateDatabase.DeleteMany");
        await _documentDatabase!
            .ExecuteBatchAsync(states.Select(DocumentDatabaseBatchCommand.Delete).ToArray(), cancellationToken)
            .ConfigureAwait(false);
    }

    private static string GetId(DirectoryAccountState state) => DirectoryAccountStateDocument.CreateId(state.MethodType, state.ExternalKey);

    void IDocumentDatabase.Configure()
    {
        var dc = DocumentConfiguration.Create<DirectoryAccountStateDocument>()
            .SetDocumentType("DirectoryAccountState")
            .SetComputedId(d => DirectoryAccountStateDocument.CreateId(d.MethodType, d.ExternalKey))
            .DoNotSerialize(d => d.MethodType)
            .DoNotSerialize(d => d.ExternalKey)
            .SetComputedTimestamp(d => d.Timestamp?.Format(), t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
            .DoNotSerialize(d => d.Timestamp)
            .SetUpdatedUtcTime(d => d.UpdatedUtcTime, false)
            .SetUpdateDocumentMetadata((d, dm) =>
            {
                // Restores the unserialized fields from metadata: method type and external key
                // parsed back from the id, plus timestamp and updated time.
                var (methodType, externalKey) = DirectoryAccountStateDocument.ParseId(dm.Id!);
                return d with
                {
                    MethodType = methodType,
                    ExternalKey = externalKey,
                    Timestamp = RandomSequence.Parse(dm.Timestamp),
                    UpdatedUtcTime = dm.UpdatedUtcTime
                };
            });
        // Entities map to documents through CreateDirectoryAccountState and
        // DirectoryAccountStateDocument.Create, ids pass through unchanged both ways, and each
        // entity must carry a non-null timestamp.
        _documentDatabase = _documentDatabaseFactory.Create(
            DocumentDatabaseWithCachingConfiguration.Create<DirectoryAccountState, string, DirectoryAccountStateDocument>(
                dc,
                d => d.CreateDirectoryAccountState(),
                id => id,
                DirectoryAccountStateDocument.Create,
                id => id,
                GetId,
                e => e.Timestamp.MustNotBeNull(),
                e => e.UpdatedUtcTime,
                TimeSpan.FromMinutes(5)));
    }
}
