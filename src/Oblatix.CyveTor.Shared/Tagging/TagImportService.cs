/*
 * Copies every activity of a source timeline into a target timeline as one batch of changes,
 * meeting the target's existing activities as the tag mode says.
 */
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// Copies all tag activities of one timeline into another; the caller holds the target's update lock.
/// </summary>
public class TagImportService(ITimelineService timelineService, IRealTimeChangeLogIndexProvider indexProvider)
{
    public async Task ImportFromTimelineAsync(Timeline targetTimeline, Timeline sourceTimeline, TagMode tagMode, CancellationToken cancellationToken)
    {
        // Reads the target again by key so that its index reflects its current state; a target
        // that no longer exists throws TimelineNotFoundException.
        var target = await timelineService.GetTimelineAsync(targetTimeline.TimelineKey, cancellationToken).ConfigureAwait(false)
            ?? throw new TimelineNotFoundException(targetTimeline.TimelineKey);
        var sourceIndex = await indexProvider.GetIndexAsync(sourceTimeline, cancellationToken).ConfigureAwait(false);
        var builder = new TagActivityChangeBuilder(await indexProvider.GetIndexAsync(target, cancellationToken).ConfigureAwait(false));
        // Each activity passes through the same builder, so later ones meet those added before
        // them.
        foreach (var activity in sourceIndex.GetActivities())
        {
            builder.Add(TagActivity.Create(activity), tagMode);
        }

        // Imported changes carry no created-by stamp.
        await timelineService.AddChangesAsync(target, builder.Changes, null, null, false, cancellationToken).ConfigureAwait(false);
    }
}
