/*
 * Lists total groupings: overall, or per day, week, month or year.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TimesheetContainer.TimesheetEmails;

public enum TotalTypeModel
{
    All,
    Day,
    Week,
    Month,
    Year
}
