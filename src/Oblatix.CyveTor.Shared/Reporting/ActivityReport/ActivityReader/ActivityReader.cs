/*
 * Collects into one batch the activities between two times of the requested timelines. It walks
 * every timeline the reader returns for all users, reads each one's change log index, and names
 * each activity by its group or its tags, so that the optional group-key filter can match it.
 */
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// Reads activities from the change log indexes of the timelines the current user may view; an activity's group key
/// is its group's key (else name) or its tags joined.
/// </summary>
public class ActivityReader(ITimelineReader timelineReader, IRealTimeChangeLogIndexProvider indexProvider) : IActivityReader
{
    public async Task<ActivityBatch> GetBatchAsync(GetActivitiesQuery query, CancellationToken cancellationToken)
    {
        // Only the General kind of query is handled; any other kind fails this cast.
        var general = (GetActivitiesQuery.General)query;
        // Null means no group filter; keys match ignoring case.
        var groupKeys = general.GroupKeys?.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var activities = new Dictionary<ActivityKey, ActivityReaderActivity>();
        await foreach (var timeline in timelineReader.GetTimelinesAsync(GetTimelinesQuery.AllUsers(), cancellationToken).ConfigureAwait(false))
        {
            if (timeline.PublicChangeLog == null || !general.TimelineKeys.Contains(timeline.TimelineKey))
            {
                continue;
            }

            var index = await indexProvider.GetIndexAsync(timeline, cancellationToken).ConfigureAwait(false);
            foreach (var activity in index.GetActivities(general.FromTime, general.ToTime))
            {
                // An activity with a group list (a tag combination) gets no group, so its name and
                // key come from its tags.
                var group = activity.GroupListId == null && activity.GroupId is { } groupId ? index.Get(ChangeLogEntityTypes.Group, groupId) : null;
                var name = group?[ChangeLogEntityTypes.NameField] as string ?? (activity.Tags.Length > 0 ? activity.Tags.GetDisplayKey() : null);
                var groupKey = group?["key"] as string ?? name;
                // With a filter, an activity without a group key is dropped.
                if (groupKeys == null || groupKey != null && groupKeys.Contains(groupKey))
                {
                    var key = new ActivityKey(timeline.TimelineKey, activity.ActivityId);
                    // Only the exact status "Draft" counts as a draft; any other value, null
                    // included, is read as confirmed.
                    activities[key] = new ActivityReaderActivity(key, activity.Interval.Start, activity.Interval.End, groupKey, name, activity.Notes,
                        activity.Status == nameof(TagActivityStatus.Draft) ? TagActivityStatus.Draft : TagActivityStatus.Confirmed);
                }
            }
        }

        return new ActivityBatch(activities);
    }
}
