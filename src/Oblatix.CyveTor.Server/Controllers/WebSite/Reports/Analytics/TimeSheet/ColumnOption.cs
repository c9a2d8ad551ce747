namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

/// <summary>
/// A column a timesheet groups by, with its title.
/// </summary>
public record ColumnOption(ColumnType Type, string Title);
