namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

/// <summary>
/// An activity of a timeline with its tags resolved: the names of its group, or of the groups of its group list
/// (a tag combination), and its status (null, or "Draft" for a tag proposal).
/// </summary>
public record TimelineActivity(int ActivityId, ActivityTimeInterval Interval, string[] Tags, string? Notes, bool? IsActive, string? Name,
    int? GroupId, int? GroupListId, string? Status = null);
