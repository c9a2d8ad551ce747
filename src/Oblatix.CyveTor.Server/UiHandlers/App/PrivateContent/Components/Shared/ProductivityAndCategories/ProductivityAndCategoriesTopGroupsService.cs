using Oblatix.CyveTor.Server.Reporting.ReportQueries;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Shared.ProductivityAndCategories;

/// <summary>
/// Finds the groups most time was spent in: the activities' time summed by group key (ignoring case), longest first.
/// </summary>
public class ProductivityAndCategoriesTopGroupsService
{
    public ProductivityAndCategoriesTopGroup[] GetTopGroups(IEnumerable<ReportActivity> activities, int count) =>
        activities
            .Where(a => a.GroupKey != null)
            .GroupBy(a => a.GroupKey!, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ProductivityAndCategoriesTopGroup(g.Key, g.First().GroupName ?? g.Key, g.Aggregate(TimeSpan.Zero, (sum, a) => sum + a.Duration)))
            .OrderByDescending(g => g.TotalTime.Value)
            .Take(count)
            .ToArray();
}
