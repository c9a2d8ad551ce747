namespace Oblatix.CyveTor.Server.Reports.Analytics.TimeSheet;

/// <summary>
/// The part of a tag activity that falls on one day, in local times, with what the timesheet columns show of it and
/// the id of the timeline's owner.
/// </summary>
public record TimesheetEntry(DateOnly Day, DateTime Start, DateTime End, string[] Tags, string? Notes, int UserId, string User, string Timeline, string Source, bool Billable)
{
    public TimeSpan Duration => End - Start;
}
