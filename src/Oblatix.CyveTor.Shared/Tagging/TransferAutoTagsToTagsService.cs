/*
 * Collects a user's auto tag activities for a range of days, clips them to that range and keeps
 * those the user's approved combinations allow. It writes them into a tag timeline while holding
 * its update lock. The tag timeline's index is read under the lock, so the builder starts from its
 * state at that point. The result code tells whether any activity was left out.
 */
using Oblatix.CyveTor.Shared.Tags.Validation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// Copies a user's auto tags (from one or all of the user's auto tag timelines) into a tag timeline, for the days
/// from..to; auto tags whose combination the user may not use are left out.
/// </summary>
public class TransferAutoTagsToTagsService(
    ITimelineService timelineService,
    ITimelineReader timelineReader,
    IRealTimeChangeLogIndexProvider indexProvider,
    TimelineLockService timelineLockService,
    IApprovedTagsContainerReader approvedTagsContainerReader)
{
    public async Task<TransferAutoTagsToTagsResultCode> TransferAutoTagsToTagsAsync(DateOnly from, DateOnly to, Timeline tagTimeline, int userId,
        CreatedByStamp? createdBy, TagMode tagMode, string? autoTagTimelineKey, CancellationToken cancellationToken)
    {
        // The window runs from the start of from to the start of the day after to, so from equal
        // to to covers one day, from its 00:00 to the next day's 00:00.
        var start = from.ToDateTime(TimeOnly.MinValue);
        var end = to.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var approvedTags = await approvedTagsContainerReader.GetAsync(userId, cancellationToken).ConfigureAwait(false);

        var activities = new List<TagActivity>();
        foreach (var autoTagTimeline in await GetAutoTagTimelinesAsync(userId, autoTagTimelineKey, cancellationToken).ConfigureAwait(false))
        {
            var index = await indexProvider.GetIndexAsync(autoTagTimeline, cancellationToken).ConfigureAwait(false);
            // Activities reaching past either edge are cut to the window; a clipped interval
            // CreateValidOrNull rejects is dropped. The copies take the default Confirmed status.
            activities.AddRange(index.GetActivities(start, end)
                .Select(a => ActivityTimeInterval.CreateValidOrNull(a.Interval.Start < start ? start : a.Interval.Start, a.Interval.End > end ? end : a.Interval.End)
                    is { } interval ? new TagActivity(interval, a.Tags, a.Notes) : null)
                .OfType<TagActivity>());
        }

        // Approval is checked on the whole tag list before locking; an empty tag list is never
        // approved.
        var allowed = activities.Where(a => approvedTags.IsApproved(a.Tags)).ToArray();
        // The lock is requested with a 30-second timeout and held until the changes are added.
        using (var timelineLock = await timelineLockService.LockAndGetTimelineForUpdateAsync(tagTimeline.TimelineKey, TimeSpan.FromSeconds(30), cancellationToken)
                   .ConfigureAwait(false))
        {
            var builder = new TagActivityChangeBuilder(await indexProvider.GetIndexAsync(timelineLock.Timeline, cancellationToken).ConfigureAwait(false));
            // Adding in start order lets each activity meet the ones added before it through the
            // builder's state.
            foreach (var activity in allowed.OrderBy(a => a.Interval.Start))
            {
                builder.Add(activity, tagMode);
            }

            await timelineService.AddChangesAsync(timelineLock.Timeline, builder.Changes, createdBy, null, false, cancellationToken).ConfigureAwait(false);
        }

        // Counts are of clipped activities, so one dropped by clipping counts neither as copied
        // nor as left out.
        return allowed.Length == activities.Count ? TransferAutoTagsToTagsResultCode.Success : TransferAutoTagsToTagsResultCode.SomeTagsNotAllowed;
    }

    /// <summary>
    /// With no key, every timeline of the user with the AutoTag schema type and a public change
    /// log. With a key, only that timeline, which needs a public change log and must belong to the
    /// user. Otherwise NotFoundException is thrown, also for a timeline that exists but belongs to
    /// another user.
    /// </summary>
    private async Task<Timeline[]> GetAutoTagTimelinesAsync(int userId, string? autoTagTimelineKey, CancellationToken cancellationToken)
    {
        if (autoTagTimelineKey == null)
        {
            return await timelineReader.GetTimelinesAsync(GetTimelinesQuery.User(userId), cancellationToken)
                .Where(t => t.Schema.Type.Name == ChangeLogSchemas.AutoTag.Type.Name && t.PublicChangeLog != null)
                .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        }

        var timeline = await timelineService.GetTimelineAsync(autoTagTimelineKey, cancellationToken).ConfigureAwait(false);
        return timeline is { PublicChangeLog: not null } && timeline.OwnerId == userId
            ? [timeline]
            : throw new NotFoundException($"Auto tag timeline '{autoTagTimelineKey}' of user {userId} not found.");
    }
}
