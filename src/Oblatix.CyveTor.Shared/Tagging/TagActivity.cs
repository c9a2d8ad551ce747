using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// Tags over a time interval, with notes: what is copied into a tag timeline.
/// </summary>
public record TagActivity(ActivityTimeInterval Interval, string[] Tags, string? Notes)
{
    public static TagActivity Create(TimelineActivity activity) => new(activity.Interval, activity.Tags, activity.Notes);
}
