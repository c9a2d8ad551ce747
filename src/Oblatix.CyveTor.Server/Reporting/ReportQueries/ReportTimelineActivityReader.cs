using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries;

/// <summary>
/// Reads the activities that reports sum: those of the timelines of the types that the report's team or users have
/// and the current user may view, between two local times, cut to them, with the values of their groups.
/// </summary>
public class ReportTimelineActivityReader(AnalyticsService analyticsService, IRealTimeChangeLogIndexProvider indexProvider)
{
    public async Task<ReportActivity[]> GetAsync(string[] timelineTypes, int? teamId, string[]? userIds, DateTime from, DateTime to,
        CancellationToken cancellationToken)
    {
        var activities = new List<ReportActivity>();
        foreach (var timeline in (await analyticsService.GetTimelinesAsync(timelineTypes, teamId, userIds, cancellationToken).ConfigureAwait(false))
                     .Where(t => t.PublicChangeLog != null))
        {
            var index = await indexProvider.GetIndexAsync(timeline, cancellationToken).ConfigureAwait(false);
            activities.AddRange(index.GetActivities(from.AddDays(-1), to.AddDays(1))
                .Select(a => (Activity: a, Start: ToLocal(a.Interval.Start), End: ToLocal(a.Interval.End)))
                .Select(a => new ReportActivity(timeline, a.Activity,
                    a.Activity.GroupId is { } groupId ? index.Get(ChangeLogEntityTypes.Group, groupId) : null,
                    a.Start > from ? a.Start : from, a.End < to ? a.End : to))
                .Where(a => a.End > a.Start));
        }

        return activities.ToArray();
    }

    private static DateTime ToLocal(DateTime time) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
}
