namespace Oblatix.CyveTor.Shared.Timesheets;

/// <summary>
/// Whose tag timelines a timesheet reads: a team's members, a user's, or, with neither, every timeline the reader may
/// view.
/// </summary>
public record TimesheetDataSource(int? TeamId, int? UserId);
