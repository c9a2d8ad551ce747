/*
 * Lists timesheet email columns; FifthLevelTags is 13, SixthLevelTags 14, and Days restarts at 5,
 * so Billable is 12.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TimesheetContainer.TimesheetEmails;

public enum ColumnTypeModel
{
    AllTags,
    FirstLevelTags,
    SecondLevelTags,
    ThirdLevelTags,
    FourthLevelTags,
    FifthLevelTags = 13,
    SixthLevelTags = 14,
    Days = 5,
    Months,
    Years,
    Timeline,
    Notes,
    User,
    Source,
    Billable
}
