namespace Oblatix.CyveTor.Shared.DocumentDb;

public class DocumentDatabaseWithCachingFactory(DocumentDatabase documentDatabase, TimeProvider timeProvider)
{
    /// <summary>
    /// Configures the document type on the database and gives a cached store of its entities.
    /// </summary>
    public DocumentDatabaseWithCaching<TEntity, TId, TDocument> Create<TEntity, TId, TDocument>(
        DocumentDatabaseWithCachingConfiguration<TEntity, TId, TDocument> configuration) where TId : notnull
    {
        documentDatabase.Configure(configuration.DocumentConfiguration);
        return new DocumentDatabaseWithCaching<TEntity, TId, TDocument>(documentDatabase, configuration, timeProvider);
    }
}
