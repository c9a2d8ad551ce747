/*
 * Keeps one document type's entities in memory in a dictionary by id, converting with the
 * configuration's CreateEntity and CreateDocument. One lock serialises every read and write on the
 * instance, so a batch never patches the cache while it is being read. Reads reload the whole
 * cache when it is missing or older than CacheInterval. Writes go to the database first and then
 * patch the cache.
 */
using System.Data;
using Oblatix.CyveTor.Shared.AsyncHelpers;

namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// All entities of one document type, read once and kept in memory; read again after the cache interval (another
/// server on the same database may have written meanwhile) and after a failed write. Writes go to the database first.
/// </summary>
public class DocumentDatabaseWithCaching<TEntity, TId, TDocument> where TId : notnull
{
    private readonly DocumentDatabase _documentDatabase;
    private readonly DocumentDatabaseWithCachingConfiguration<TEntity, TId, TDocument> _configuration;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Guards _cache and _cacheTime; GetCacheAsync relies on its caller holding it.
    /// </summary>
    private readonly AsyncLock _lock = new();
    private Dictionary<TId, TEntity>? _cache;
    /// <summary>
    /// Time of the last full load, taken before the reading began.
    /// </summary>
    private DateTimeOffset _cacheTime;

    public DocumentDatabaseWithCaching(DocumentDatabase documentDatabase,
        DocumentDatabaseWithCachingConfiguration<TEntity, TId, TDocument> configuration, TimeProvider timeProvider)
    {
        _documentDatabase = documentDatabase;
        _configuration = configuration;
        _timeProvider = timeProvider;
    }

    public async Task<TEntity[]> GetAllAsync(CancellationToken cancellationToken)
    {
        using var _ = await _lock.LockAsync(cancellationToken).ConfigureAwait(false);
        // An array copy, so callers can use it after the lock is released.
        return (await GetCacheAsync(cancellationToken).ConfigureAwait(false)).Values.ToArray();
    }

    public async Task<TEntity?> GetSingleAsync(TId id, CancellationToken cancellationToken)
    {
        using var _ = await _lock.LockAsync(cancellationToken).ConfigureAwait(false);
        return (await GetCacheAsync(cancellationToken).ConfigureAwait(false)).GetValueOrDefault(id);
    }

    public async Task<TEntity> CreateAsync(TEntity entity, CancellationToken cancellationToken) =>
        (await ExecuteBatchAsync([DocumentDatabaseBatchCommand.Create(entity)], cancellationToken).ConfigureAwait(false))[0];

    public async Task<TEntity> UpdateAsync(TEntity entity, CancellationToken cancellationToken) =>
        (await ExecuteBatchAsync([DocumentDatabaseBatchCommand.Update(entity)], cancellationToken).ConfigureAwait(false))[0];

    public async Task DeleteAsync(TEntity entity, CancellationToken cancellationToken) =>
        await ExecuteBatchAsync([DocumentDatabaseBatchCommand.Delete(entity)], cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Writes all commands in one transaction and gives the written entities.
    /// </summary>
    public async Task<TEntity[]> ExecuteBatchAsync(DocumentDatabaseBatchCommand<TEntity>[] commands, CancellationToken cancellationToken)
    {
        using var _ = await _lock.LockAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<TDocument> documents;
        try
        {
            documents = await _documentDatabase.ExecuteBatchAsync(
                commands.Select(c => (c.Operation, _configuration.CreateDocument(c.Entity))).ToArray(), cancellationToken).ConfigureAwait(false);
        }
        catch (DBConcurrencyException)
        {
            // Dropping the cache makes the next read reload everything; other exceptions leave the
            // cache as it was.
            _cache = null;
            throw;
        }

        var entities = documents.Select(_configuration.CreateEntity).ToArray();
        // With no cache yet there is nothing to patch; the next read loads the written rows.
        if (_cache != null)
        {
            // entities[i] belongs to commands[i] because the batch gives one document per
            // operation, in order. A delete's entity is rebuilt from the document as passed, so
            // its id still finds the cached entry.
            for (var i = 0; i < commands.Length; i++)
            {
                var id = _configuration.GetId(entities[i]);
                if (commands[i].Operation == DocumentOperation.Delete)
                {
                    _cache.Remove(id);
                }
                else
                {
                    _cache[id] = entities[i];
                }
            }
        }

        return entities;
    }

    private async Task<Dictionary<TId, TEntity>> GetCacheAsync(CancellationToken cancellationToken)
    {
        var now = _timeProvider.GetUtcNow();
        // Example with a five-minute interval: loaded at 0, a read at 4 minutes uses the cache,
        // and one at 6 reloads it.
        if (_cache == null || now - _cacheTime > _configuration.CacheInterval)
        {
            var cache = new Dictionary<TId, TEntity>();
            await foreach (var document in _documentDatabase.GetAsync<TDocument>(DocumentQuery.All, cancellationToken).ConfigureAwait(false))
            {
                var entity = _configuration.CreateEntity(document);
                cache[_configuration.GetId(entity)] = entity;
            }

            // The new dictionary replaces the old one whole, so entities removed from the database
            // drop out too.
            _cache = cache;
            _cacheTime = now;
        }

        return _cache;
    }
}
