/*
 * Models a shared report as a table of date groups. Each group holds one row per tag combination,
 * with notes and hours, plus its own total and a completeness flag.
 */
using System;
using System.Linq;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Share.Model.ViewModel;

public class SharedReportTableViewModel
{
    public SharedReportTableGroupViewModel[]? Groups { get; set; }

    public bool IsComplete => GetIsComplete();

    /// <summary>
    /// Only the last group decides. A missing or empty group list counts as complete.
    /// </summary>
    private bool GetIsComplete()
    {
        var groups = Groups;
        if (groups == null || groups.Length == 0)
        {
            return true;
        }

        // The flags of earlier groups are ignored. For example, groups flagged complete,
        // incomplete, complete give true.
        return groups.Last().IsComplete;
    }
}

public class SharedReportTableGroupViewModel
{
    public SharedReportTableGroupViewModel(DateTime date, SharedReportTableGroupItemViewModel[] tags, double totalHours, bool isComplete)
    {
        Date = date;
        Tags = tags;
        TotalHours = totalHours;
        IsComplete = isComplete;
    }

    public DateTime Date { get; set; }
    public double TotalHours { get; set; }
    public SharedReportTableGroupItemViewModel[]? Tags { get; set; }

    public bool IsComplete { get; set; }
}

public class SharedReportTableGroupItemViewModel
{
    public SharedReportTableGroupItemViewModel(string tagCombination, string? notes, double totalHours)
    {
        TagCombination = tagCombination;
        Notes = notes;
        TotalHours = totalHours;
    }

    public string? TagCombination { get; set; }
    public string? Notes { get; set; }
    public double TotalHours { get; set; }
}
