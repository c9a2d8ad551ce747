/*
 * Stores client applications in a caching document database and hands out copies, so callers never
 * hold the cached instances. Reads clone on the way out, and writes clone both on the way in and
 * on the way out. Create and update run one at a time under _saveLock, and each first rejects a
 * display name already used by another client. Configure builds the underlying database and must
 * run before any other member, because _documentDatabase is unset until then.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class AuthApplicationDatabase : IDocumentDatabase
{
    private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
    /// <summary>
    /// Assigned only in Configure; the null-forgiving initializer hides that it is null before
    /// then.
    /// </summary>
    private DocumentDatabaseWithCaching<AuthApplication, string, AuthApplication> _documentDatabase = null!;
    private readonly AsyncLock _saveLock = new();

    public AuthApplicationDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory)
    {
        _documentDatabaseFactory = documentDatabaseFactory;
    }

    /// <summary>
    /// Loads every document and counts them in memory.
    /// </summary>
    public async Task<long> CountAsync(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthApplicationDatabase.Count");

        var documents = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return documents.Length;
    }

    public async Task<IReadOnlyList<AuthApplication>> GetAllAsync(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthApplicationDatabase.GetAll");

        var documents = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return documents.Select(a => a.Clone()).ToArray();
    }

    public async Task<HashSet<string>> GetIdsAsync(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthApplicationDatabase.GetIds");

        var documents = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Asserts that every stored application carries an Id while collecting them.
        return documents.Select(a => a.Id.MustNotBeNull()).ToHashSet();
    }

    public async Task<AuthApplication?> GetAsync(string id, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthApplicationDatabase.Get");

        var document = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
        return document?.Clone();
    }

    public async Task<AuthApplication?> GetByClientIdAsync(string clientId, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthApplicationDatabase.GetByClientId");

        var documents = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws if more than one application shares the client id and returns
        // null if none does.
        return documents.SingleOrDefault(a => a.ClientId == clientId)?.Clone();
    }

    public async Task<AuthApplication> CreateAsync(AuthApplication application, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthApplicationDatabase.Create");
        // The lock is held across the name check and the write, so two concurrent saves with the
        // same name cannot both pass the check.
        using var saveLock = await _saveLock.LockAsync(cancellationToken).ConfigureAwait(false);

        await AssertNameIsFreeAsync(application, cancellationToken).ConfigureAwait(false);
        // Both the input and the saved result are cloned, so neither the caller nor the store
        // keeps a reference to the other's object.
        var savedApplication = await _documentDatabase.CreateAsync(application.Clone(), cancellationToken).ConfigureAwait(false);
        return savedApplication.Clone();
    }

    public async Task<AuthApplication> UpdateAsync(AuthApplication application, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthApplicationDatabase.Update");
        using var saveLock = await _saveLock.LockAsync(cancellationToken).ConfigureAwait(false);
        
        await AssertNameIsFreeAsync(application, cancellationToken).ConfigureAwait(false);
        var savedApplication = await _documentDatabase.UpdateAsync(application.Clone(), cancellationToken).ConfigureAwait(false);
        return savedApplication.Clone();
    }

    public async Task DeleteAsync(AuthApplication application, CancellationToken cancellationToken)
    {
        // Requires a Timestamp, as set by an earlier read or save; deletion does not take
        // _saveLock.
        application.Timestamp.MustNotBeNull();
        using var _ = Profiler.Task("AuthApplicationDatabase.Delete");

        await _documentDatabase.DeleteAsync(application.Clone(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only API clients with a non-null name are checked, so the fixed client is exempt. A conflict
    /// is any other application, of any kind, with a different ClientId and the same name ignoring
    /// case. With "Reports" on client A, saving client B as "reports" throws, while re-saving A as
    /// "Reports" passes.
    /// </summary>
    private async Task AssertNameIsFreeAsync(AuthApplication application, CancellationToken cancellationToken)
    {
        if (!application.IsApiClient())
        {
            return;
        }

        if (application.DisplayName is null)
        {
            return;
        }

        var documents = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        if (documents.Any(a => a.ClientId != application.ClientId && a.HasName(application.DisplayName)))
        {
            throw new ArgumentValidationException($"The name '{application.DisplayName}' is already in use.");
        }
    }

    void IDocumentDatabase.Configure()
    {
        // Keys documents by ClientId, keeps Timestamp out of the serialized body and restores Id,
        // Timestamp and UpdatedUtcTime through the metadata callback. The next timestamp is a
        // fresh sequence when none exists yet; otherwise it is the current one parsed and advanced
        // with Next.
        var documentConfiguration = DocumentConfiguration.Create<AuthApplication>()
            .SetDocumentType("AuthApplication")
            .SetId(a => a.Id, false)
            .SetComputedKey(a => a.ClientId)
            .SetComputedTimestamp(a => a.Timestamp?.Format(), a => a is null ? RandomSequence.CreateNew().Format() : RandomSequence.Parse(a).Next().Format())
            .DoNotSerialize(a => a.Timestamp)
            .SetUpdatedUtcTime(a => a.UpdatedUtcTime, false)
            .SetUpdateDocumentMetadata((a, metadata) =>
            {
                a.Id = metadata.Id;
                a.Timestamp = RandomSequence.Parse(metadata.Timestamp);
                a.UpdatedUtcTime = metadata.UpdatedUtcTime;
                return a;
            });

        // The four identity mappings pass AuthApplication through unchanged, and the last
        // selectors give the cache each entry's Id, Timestamp and update time.
        _documentDatabase = _documentDatabaseFactory.Create<AuthApplication, string, AuthApplication>(
            DocumentDatabaseWithCachingConfiguration.Create(
                documentConfiguration,
                a => a,
                a => a,
                a => a,
                a => a,
                e => e.Id.MustNotBeNull(),
                e => e.Timestamp.MustNotBeNull(),
                e => e.UpdatedUtcTime,
                TimeSpan.FromMinutes(5)));
    }
}
