/*
 * Loads every stored assignment into memory at once, wrapped for Find lookups.
 */
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;

/// <summary>
/// Reads the stored assignments (the ProductivityAssignment documents).
/// </summary>
public class ProductivityAssignmentsReader(DocumentDatabase documentDatabase)
{
    /// <summary>
    /// Reads without taking the updater lock, so it returns whatever is stored at that moment.
    /// </summary>
    public async Task<ProductivityAssignments> GetAsync(CancellationToken cancellationToken) =>
        new(await documentDatabase.GetAsync<Assignment>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false));
}
