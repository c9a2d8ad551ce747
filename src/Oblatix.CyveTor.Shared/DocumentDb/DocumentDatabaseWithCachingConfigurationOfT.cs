namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// How a <see cref="DocumentDatabaseWithCaching{TEntity,TId,TDocument}"/> turns stored documents into entities and
/// back, and how long it trusts its cache.
/// </summary>
public record DocumentDatabaseWithCachingConfiguration<TEntity, TId, TDocument>(
    DocumentConfiguration<TDocument> DocumentConfiguration,
    Func<TDocument, TEntity> CreateEntity,
    Func<TEntity, TDocument> CreateDocument,
    Func<TEntity, TId> GetId,
    TimeSpan CacheInterval) where TId : notnull;
