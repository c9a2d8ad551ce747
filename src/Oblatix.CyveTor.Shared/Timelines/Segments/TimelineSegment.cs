using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;

namespace Oblatix.CyveTor.Shared.Timelines.Segments;

/// <summary>
/// A span of a timeline, From..To (null: unbounded): its activities are those that overlap it, cut to it.
/// </summary>
public record TimelineSegment(DateTime? From, DateTime? To)
{
    public TimelineActivity[] GetActivities(ChangeLogIndex index) =>
        index.GetActivities(From, To)
            .Select(a => a with
            {
                Interval = new ActivityTimeInterval(From > a.Interval.Start ? From.Value : a.Interval.Start, To < a.Interval.End ? To.Value : a.Interval.End)
            })
            .ToArray();
}
