/*
 * Mirrors ScheduleFrequency member for member, daily through yearly, same values.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TimesheetContainer.TimesheetEmails;

public enum ScheduleFrequencyModel
{
    Daily,
    Weekly,
    Monthly,
    Yearly
}
