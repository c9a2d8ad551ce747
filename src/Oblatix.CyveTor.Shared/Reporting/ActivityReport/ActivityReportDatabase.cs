/*
 * Serves report queries from the real-time change log indexes of timelines with a public change
 * log. Common groups are gathered from every timeline whose schema gives the requested group type,
 * then merged by display key. Activity summaries give each requested timeline's span of activity
 * in local time. The group type and display key rules come from EntityReportDatabase, so the ids
 * made here resolve back to the same entities there.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// Reads the groups and activity times for reports from the change log indexes of the timelines with public change
/// logs.
/// </summary>
public class ActivityReportDatabase(EntityReportDatabase entityReportDatabase, ITimelineService timelineService,
    IRealTimeChangeLogIndexProvider indexProvider) : IActivityReportDatabase
{
    public EntityReportDatabase EntityReportDatabase => entityReportDatabase;

    public async Task<CommonGroup[]> GetCommonGroupsAsync(ReportGroupType groupType, string[] displayKeys, CancellationToken cancellationToken)
    {
        var keys = displayKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Tag combinations are group lists; every other type is read from groups.
        var entityTypeName = groupType == ReportGroupType.TagCombination ? ChangeLogEntityTypes.GroupList : ChangeLogEntityTypes.Group;
        var groups = new List<CommonGroup>();
        // Only timelines whose schema maps this entity type to the requested type count, so
        // Application groups come only from timelines of the Applications type.
        foreach (var timeline in (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                     .Where(t => t.PublicChangeLog != null && EntityReportDatabase.GetGroupType(t, entityTypeName) == groupType))
        {
            var index = await indexProvider.GetIndexAsync(timeline, cancellationToken).ConfigureAwait(false);
            groups.AddRange(index.GetEntities(entityTypeName)
                .Select(e => (e.Values, Key: EntityReportDatabase.GetDisplayKey(index, entityTypeName, e.EntityId, e.Values)))
                .Where(e => keys.Contains(e.Key))
                .Select(e => new CommonGroup(CommonGroup.CreateId(groupType, e.Key), groupType, e.Key,
                    e.Values[ChangeLogEntityTypes.NameField] as string ?? e.Key, (e.Values["color"] as string)?.TrimStart('#'),
                    ToImage(e.Values["icon16"]), ToImage(e.Values["icon32"]))));
        }

        // One group per display key, ignoring case. The id and name come from the first group
        // found, while the color and each icon are the first non-null among all of them. So "Mail"
        // with no color and "mail" with one merge into "Mail" with that color.
        return groups
            .GroupBy(g => g.DisplayKey, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First() with
            {
                Color = g.Select(x => x.Color).FirstOrDefault(c => c != null),
                Icon16 = g.Select(x => x.Icon16).FirstOrDefault(i => i != null),
                Icon32 = g.Select(x => x.Icon32).FirstOrDefault(i => i != null)
            })
            .ToArray();
    }

    public async IAsyncEnumerable<TimelineActivitySummary> GetTimelineActivitySummaries(string[] timelinePublishKeys,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Publish keys match exactly, unlike display keys.
        var publishKeys = timelinePublishKeys.ToHashSet(StringComparer.Ordinal);
        foreach (var timeline in (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                     .Where(t => t.PublicChangeLog != null && publishKeys.Contains(t.PublishKey)))
        {
            var activities = (await indexProvider.GetIndexAsync(timeline, cancellationToken).ConfigureAwait(false)).GetActivities();
            if (activities.Length > 0)
            {
                // Timelines without activities yield nothing. The start is that of the first
                // activity in index order, and the end is the latest of all ends.
                yield return new TimelineActivitySummary(timeline.PublishKey, ToLocal(activities[0].Interval.Start),
                    ToLocal(activities.Max(a => a.Interval.End)));
            }
        }
    }

    /// <summary>
    /// Icons are stored either as bytes or as base64 text; an empty string gives no image.
    /// </summary>
    private static byte[]? ToImage(object? value) => value switch
    {
        byte[] bytes => bytes,
        string { Length: > 0 } base64 => Convert.FromBase64String(base64),
        _ => null
    };

    /// <summary>
    /// Only UTC times are converted; local and unspecified ones are taken as already local.
    /// </summary>
    private static DateTime ToLocal(DateTime time) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
}
