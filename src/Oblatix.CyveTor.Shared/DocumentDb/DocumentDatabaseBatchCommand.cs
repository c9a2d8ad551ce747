/*
 * Builds batch commands, one entity each. The command's constructor is internal, so code outside
 * the assembly can make commands only here.
 */
namespace Oblatix.CyveTor.Shared.DocumentDb;

public static class DocumentDatabaseBatchCommand
{
    public static DocumentDatabaseBatchCommand<TEntity> Create<TEntity>(TEntity entity) => new(DocumentOperation.Create, entity);

    public static DocumentDatabaseBatchCommand<TEntity> Update<TEntity>(TEntity entity) => new(DocumentOperation.Update, entity);

    public static DocumentDatabaseBatchCommand<TEntity> Delete<TEntity>(TEntity entity) => new(DocumentOperation.Delete, entity);
}
