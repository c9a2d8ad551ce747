namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

/// <summary>
/// Which totals a timesheet adds: only the grand total, or also one for each day, week, month or year.
/// </summary>
public enum TotalType
{
    All,
    Day,
    Week,
    Month,
    Year
}
