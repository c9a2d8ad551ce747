namespace Oblatix.CyveTor.Shared.DocumentDb;

public static class DocumentDatabaseWithCachingConfiguration
{
    /// <summary>
    /// The database keeps ids as text, timestamps and updated times in the documents' metadata, so the id, timestamp
    /// and time mappings are the documents' own.
    /// </summary>
    public static DocumentDatabaseWithCachingConfiguration<TEntity, TId, TDocument> Create<TEntity, TId, TDocument>(
        DocumentConfiguration<TDocument> documentConfiguration,
        Func<TDocument, TEntity> createEntity,
        Func<string, TId> parseId,
        Func<TEntity, TDocument> createDocument,
        Func<TId, string> formatId,
        Func<TEntity, TId> getId,
        Func<TEntity, RandomSequence> getTimestamp,
        Func<TEntity, DateTime> getUpdatedUtcTime,
        TimeSpan cacheInterval) where TId : notnull =>
        new(documentConfiguration, createEntity, createDocument, getId, cacheInterval);
}
