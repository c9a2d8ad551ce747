namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

/// <summary>
/// What a timesheet groups its rows by: the whole tag combination, the tag at one level, a period, the timeline, the
/// notes, the user, the timeline's source or whether the time is billable.
/// </summary>
public enum ColumnType
{
    AllTags,
    FirstLevelTags,
    SecondLevelTags,
    ThirdLevelTags,
    FourthLevelTags,
    Days,
    Months,
    Years,
    Timeline,
    Notes,
    User,
    Source,
    Billable,
    FifthLevelTags,
    SixthLevelTags
}
