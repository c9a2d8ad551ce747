using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

namespace Oblatix.CyveTor.Server.ServerTagging;

/// <summary>
/// Reads the auto tags of an auto tag timeline that overlap a time range, those the filter keeps (null: all).
/// </summary>
public class AutoTagActivityReader(IRealTimeChangeLogIndexProvider indexProvider)
{
    public async Task<TimelineActivity[]> GetActivitiesAsync(Timeline autoTagTimeline, DateTimeSeconds from, DateTimeSeconds to, Func<TimelineActivity, bool>? filter,
        CancellationToken cancellationToken)
    {
        if (autoTagTimeline.PublicChangeLog == null)
        {
            return [];
        }

        var index = await indexProvider.GetIndexAsync(autoTagTimeline, cancellationToken).ConfigureAwait(false);
        return index.GetActivities((DateTime)from, (DateTime)to).Where(a => a.Tags.Length > 0 && (filter == null || filter(a))).ToArray();
    }
}
