namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// One write of a batch (<see cref="DocumentDatabaseBatchCommand"/>): create, update or delete an entity.
/// </summary>
public class DocumentDatabaseBatchCommand<TEntity>
{
    internal DocumentDatabaseBatchCommand(DocumentOperation operation, TEntity entity)
    {
        Operation = operation;
        Entity = entity;
    }

    internal DocumentOperation Operation { get; }

    internal TEntity Entity { get; }
}
