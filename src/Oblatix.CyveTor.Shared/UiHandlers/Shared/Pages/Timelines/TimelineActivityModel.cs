using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Timelines;

/// <summary>
/// An activity of a timeline as clients show it: its id, start and end, tags (or name) and notes.
/// </summary>
public record TimelineActivityModel(int ActivityId, DateTime StartTime, DateTime EndTime, string[] Tags, string? Name, string? Notes, bool? IsActive)
{
    public static TimelineActivityModel Create(TimelineActivity activity) =>
        new(activity.ActivityId, activity.Interval.Start, activity.Interval.End, activity.Tags, activity.Name, activity.Notes, activity.IsActive);
}
