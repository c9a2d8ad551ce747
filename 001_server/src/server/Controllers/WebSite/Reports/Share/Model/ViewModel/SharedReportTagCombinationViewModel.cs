/*
 * Turns one tag combination's report result into a chart series: its name, a colour derived from
 * the combination text, and the hours for each report column.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Share.Model.ViewModel;

public class SharedReportTagCombinationViewModel
{
    public static SharedReportTagCombinationViewModel Create(Tuple<string, TagReportResult> tagReportResultByTagCombination)
    {
        var (tagCombination, tagReportResult) = tagReportResultByTagCombination;
        return new SharedReportTagCombinationViewModel
        {
            Name = tagCombination,
            Color = "#" + ColorHelper.ToRgbString(RandomColorGenerator.GetRandomColor(tagCombination)),
            Hours = ((object?[]?)tagReportResult.Columns)
                .Select((c, i) => TimeSpan.FromSeconds(tagReportResult.TotalSeconds.Sum(r => r[i])))
                .Select(it => it.TotalHours)
                .ToArray()
        };
    }

    public string? Name { get; set; }
    public double[]? Hours { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// The total is the sum over all columns, so the example above gives 2.0.
    /// </summary>
    public double TotalHours => Hours.Sum();
}
