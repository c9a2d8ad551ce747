/*
 * Stores API tokens in a cached document database that Configure builds, so Configure must run
 * before any other member, since they all dereference the field it sets. Saves, deletes and bulk
 * deletes run under one async lock, so the name check in SaveAsync and the write after it cannot
 * interleave with another write through this instance. A token's Id decides between create and
 * update, and its owner, key and timestamp travel as document metadata rather than serialized
 * fields.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public class ApiTokenDatabase : IDocumentDatabase
{
    /// <summary>
    /// Serializes every write path of this instance; reads take no lock.
    /// </summary>
    private readonly AsyncLock _writeLock = new();
    private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
    private DocumentDatabaseWithCaching<ApiToken, string, ApiTokenDocument>? _documentDatabase;

    public ApiTokenDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory)
    {
        _documentDatabaseFactory = documentDatabaseFactory;
    }

    public async Task<IReadOnlyList<ApiToken>> GetAllAsync(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ApiTokenDatabase.GetAll");

        var apiTokens = await _documentDatabase!.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return apiTokens;
    }

    public async Task<ApiToken?> GetAsync(string id, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ApiTokenDatabase.Get");

        var documentMetadata = await _documentDatabase!.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
        return documentMetadata;
    }

    public async Task<ApiToken> SaveAsync(ApiToken token, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ApiTokenDatabase.Save");

        using var writeLock = await _writeLock.LockAsync(cancellationToken).ConfigureAwait(false);

        await AssertNameIsFreeAsync(token, cancellationToken).ConfigureAwait(false);

        // A token without an Id is new and gets created; one with an Id replaces the stored
        // version.
        var apiToken = token.Id == null
            ? await _documentDatabase!.CreateAsync(token, cancellationToken).ConfigureAwait(false)
            : await _documentDatabase!.UpdateAsync(token, cancellationToken).ConfigureAwait(false);
        return apiToken;
    }

    private async Task AssertNameIsFreeAsync(ApiToken token, CancellationToken cancellationToken)
    {
        var tokens = await _documentDatabase!.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Names are unique per user, compared ignoring case, and the token being saved is excluded
        // by Id. For example, if user 7 already holds "Deploy", saving a new "deploy" for user 7
        // throws, while user 8 may use that name.
        if (tokens.Any(a => a.UserId == token.UserId &&
                            a.Id != token.Id &&
                            string.Equals(a.Name, token.Name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentValidationException($"The name '{token.Name}' is already in use.", ApiTokenErrorCodes.NameInUse);
        }
    }

    public async Task DeleteAsync(ApiToken token, CancellationToken cancellationToken)
    {
        token.Timestamp.MustNotBeNull();

        using var _ = Profiler.Task("ApiTokenDatabase.Delete");

        using var writeLock = await _writeLock.LockAsync(cancellationToken).ConfigureAwait(false);

        await _documentDatabase!.DeleteAsync(token, cancellationToken).ConfigureAwait(false);
    }

    public async Task<long> DeleteByUserIdAsync(int userId, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("ApiTokenDatabase.DeleteByUserId");

        using var writeLock = await _writeLock.LockAsync(cancellationToken).ConfigureAwait(false);

        var tokens = await _documentDatabase!.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var deleteCommands = tokens
            .Where(a => a.UserId == userId)
            .Select(DocumentDatabaseBatchCommand.Delete)
            .ToArray();

        // When no tokens match, no batch is sent and 0 is returned; otherwise the number of delete
        // commands is reported.
        if (deleteCommands.Length == 0)
        {
            return 0;
        }

        await _documentDatabase.ExecuteBatchAsync(deleteCommands, cancellationToken).ConfigureAwait(false);

        return deleteCommands.Length;
    }

    void IDocumentDatabase.Configure()
    {
        // UserId and Timestamp are left out of the body: the owner is computed from UserId, and
        // the timestamp from a RandomSequence that starts fresh when the current value is null and
        // otherwise advances to its next value.
        var documentConfiguration = DocumentConfiguration.Create<ApiTokenDocument>()
            .SetDocumentType("ApiToken")
            .SetId(d => d.Id, false)
            .SetKey(d => d.ValueHash, false)
            .SetComputedOwner(a => AuthDocumentOwnerHelper.CreateOwner(a.UserId))
            .DoNotSerialize(d => d.UserId)
            .SetComputedTimestamp(
                a => a.Timestamp?.Format(),
                a => a == null ? RandomSequence.CreateNew().Format() : RandomSequence.Parse(a).Next().Format())
            .DoNotSerialize(d => d.Timestamp)
            .SetUpdatedUtcTime(d => d.UpdatedUtcTime, false)
            .SetUpdateDocumentMetadata((a, m) => a with
            {
                Id = m.Id, ValueHash = m.Key, UserId = int.Parse(m.Owner,
                    System.Globalization.CultureInfo.InvariantCulture),
                Timestamp = RandomSequence.Parse(m.Timestamp), UpdatedUtcTime = m.UpdatedUtcTime,
            });

        _documentDatabase = _documentDatabaseFactory.Create<ApiToken, string, ApiTokenDocument>(
            DocumentDatabaseWithCachingConfiguration.Create(
                documentConfiguration,
                a => a.CreateApiToken(),
                a => a,
                ApiTokenDocument.Create,
                a => a,
                a => a.Id.MustNotBeNull(),
                a => a.Timestamp.MustNotBeNull(),
                a => a.UpdatedUtcTime,
                TimeSpan.FromMinutes(5)));
    }
}
