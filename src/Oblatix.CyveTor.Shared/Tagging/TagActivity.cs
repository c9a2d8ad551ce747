using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// Tags over a time interval, with notes and status: what is copied into a tag timeline.
/// </summary>
public record TagActivity(ActivityTimeInterval Interval, string[] Tags, string? Notes, TagActivityStatus Status = TagActivityStatus.Confirmed)
{
    public static TagActivity Create(TimelineActivity activity) =>
        new(activity.Interval, activity.Tags, activity.Notes, activity.Status == nameof(TagActivityStatus.Draft) ? TagActivityStatus.Draft : TagActivityStatus.Confirmed);
}
