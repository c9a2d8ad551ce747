/*
 * Declares resolving assignment values to groups in one batch, returning a read-only dictionary
 * keyed by assignment value; TGroup must implement IProductivityAndCategoriesGroup.
 */
using Oblatix.CyveTor.Shared.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

public interface IProductivityAndCategoriesActivityReaderGroupProvider<TGroup> where TGroup : IProductivityAndCategoriesGroup
{
    Task<IReadOnlyDictionary<AssignmentValue, TGroup>> GetGroupsAsync(IEnumerable<AssignmentValue> assignmentValues, CancellationToken cancellationToken = default);
}
