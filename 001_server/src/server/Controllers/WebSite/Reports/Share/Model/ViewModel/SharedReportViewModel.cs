/*
 * Builds a shared report from tag report results paired with their tag combinations. Each pair
 * becomes one combination series, and the report's total hours is the sum of all the series
 * totals.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Share.Model.ViewModel;

public class SharedReportViewModel
{
    public static SharedReportViewModel Create(string name, Tuple<string, TagReportResult>[] tagReportResultByTagCombination)
    {
        var v = new SharedReportViewModel();
        v.Name = name;
        // Column headers come only from the first result, and the other results' columns are not
        // compared with them. With no results, Columns is null.
        v.Columns = tagReportResultByTagCombination.FirstOrDefault()
            ?.Item2.Columns;
        v.TagCombinations = tagReportResultByTagCombination.Select(SharedReportTagCombinationViewModel.Create)
            .ToArray();
        return v;
    }

    public string? Name { get; set; }
    public double TotalHours => TagCombinations.Sum(tc => tc.TotalHours);
    public object[]? Columns { get; set; }
    public SharedReportTagCombinationViewModel[]? TagCombinations { get; set; }
}
