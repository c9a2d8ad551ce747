/*
 * Every incoming activity is trimmed, checked against the approved tag combinations and parsed
 * before any lock is taken, so bad input fails without touching the timeline. The handler then
 * fetches or creates the tag timeline and locks it for update. A TagActivityChangeBuilder built on
 * the locked timeline's real-time index turns the activities, in start order, into changes that
 * are added in one call while the lock is held. Failures are logged and their message is returned.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.SaveTagActivities;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Validation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;
using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Server.Mcp.Tools.SaveTagActivities;

/// <summary>
/// Writes tag activities into the current user's server tag timeline (created where there is none), under its
/// update lock, meeting existing tags as the tag mode says, as drafts (to confirm in the day view) where asked. Only
/// approved tag combinations are saved.
/// </summary>
public class SaveTagActivitiesForMcpRequestHandler(
    ILogger<SaveTagActivitiesForMcpRequestHandler> logger,
    ITagTimelineWriter tagTimelineWriter,
    IApprovedTagsContainerReader approvedTagsContainerReader,
    TimelineLockService timelineLockService,
    IRealTimeChangeLogIndexProvider indexProvider,
    ITimelineService timelineService) : IRequestHandler<SaveTagActivitiesForMcpRequest, SaveTagActivitiesForMcpResponse>
{
    /// <summary>
    /// A request must hold at least 1 and at most this many activities.
    /// </summary>
    private const int MaxActivityCount = 10_000;
    /// <summary>
    /// This is how long the handler waits for the timeline's update lock.
    /// </summary>
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(30);

    public async Task<SaveTagActivitiesForMcpResponse> Handle(SaveTagActivitiesForMcpRequest request, CancellationToken cancellationToken)
    {
        try
        {
            if (request.Activities.Length is 0 or > MaxActivityCount)
            {
                throw new ArgumentException($"Between 1 and {MaxActivityCount} activities can be saved at a time.");
            }

            // The approved tags are read once and reused for every activity.
            var approvedTags = await approvedTagsContainerReader.GetAsync(null, cancellationToken).ConfigureAwait(false);
            var status = request.SaveAsDraft ? TagActivityStatus.Draft : TagActivityStatus.Confirmed;
            // ToArray validates every activity now, so the first invalid one throws before any
            // timeline is created or locked, and nothing is saved.
            var activities = request.Activities.Select(activity => ToTagActivity(activity, approvedTags) with { Status = status }).ToArray();

            var timeline = await tagTimelineWriter.GetOrCreateTagTimelineAsync(null, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The current user has no tag timeline.");
            // The using releases the lock when Handle exits, after the changes are added. The
            // index is read from the locked timeline, so the builder works on its current state.
            using var timelineLock = await timelineLockService
                .LockAndGetTimelineForUpdateAsync(timeline.TimelineKey, LockTimeout, cancellationToken).ConfigureAwait(false);
            var builder = new TagActivityChangeBuilder(await indexProvider.GetIndexAsync(timelineLock.Timeline, cancellationToken).ConfigureAwait(false));
            // Sorting by start means the builder meets the activities in time order, whatever
            // order the request used.
            foreach (var activity in activities.OrderBy(activity => activity.Interval.Start))
            {
                // The request's tag mode is cast by its numeric value, so the two enums must keep
                // matching numbers.
                builder.Add(activity, (TagMode)request.TagMode);
            }

            await timelineService.AddChangesAsync(timelineLock.Timeline, builder.Changes, null, null, false, cancellationToken).ConfigureAwait(false);
            return new SaveTagActivitiesForMcpResponse($"Saved {activities.Length} tag activities ({request.TagMode}{(request.SaveAsDraft ? ", as drafts" : "")}).");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error saving tag activities");
            return new SaveTagActivitiesForMcpResponse(ex.Message);
        }
    }

    private static TagActivity ToTagActivity(SaveTagActivityModel activity, ApprovedTagsContainer approvedTags)
    {
        // Tags are trimmed and blank ones dropped, so [" a ", " "] becomes ["a"].
        var tags = activity.Tags.Select(tag => tag.Trim()).Where(tag => tag.Length > 0).ToArray();
        if (tags.Length == 0)
        {
            throw new ArgumentException($"The activity {activity.StartTime} - {activity.EndTime} has no tags.");
        }

        foreach (var tag in tags)
        {
            TagCombination.AssertValidTag(tag);
        }

        // The whole combination must be approved, not each tag on its own.
        if (!approvedTags.IsApproved(tags))
        {
            throw new ArgumentException($"The tag combination '{tags.GetDisplayKey()}' is not approved. Use the get available tags tool.");
        }

        // CreateValidOrNull returns null when the end is not after the start, and that null
        // becomes an argument error here.
        var interval = ActivityTimeInterval.CreateValidOrNull(McpDateTimeFormatter.Parse(activity.StartTime), McpDateTimeFormatter.Parse(activity.EndTime))
            ?? throw new ArgumentException($"The activity {activity.StartTime} - {activity.EndTime} does not end after it starts.");
        // Blank notes are stored as null.
        return new TagActivity(interval, tags, string.IsNullOrWhiteSpace(activity.Notes) ? null : activity.Notes);
    }
}
