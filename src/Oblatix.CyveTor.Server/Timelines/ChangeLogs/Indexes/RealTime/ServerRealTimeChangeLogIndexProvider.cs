using System.Collections.Concurrent;
using System.Data;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

namespace Oblatix.CyveTor.Server.Timelines.ChangeLogs.Indexes.RealTime;

/// <summary>
/// Keeps the change log index of each timeline in memory and brings it up to date with the changes stored since,
/// each time it is asked for; a timeline published anew is indexed from its start.
/// </summary>
public class ServerRealTimeChangeLogIndexProvider(ITimelineService timelineService) : IRealTimeChangeLogIndexProvider
{
    private const int ChangesPerRead = 1000;

    private readonly ConcurrentDictionary<string, ChangeLogIndex> _indexes = new(StringComparer.Ordinal);

    public async Task<ChangeLogIndex> GetIndexAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        var index = _indexes.TryGetValue(timeline.TimelineKey, out var cached) && cached.PublishKey == timeline.PublishKey
            ? cached
            : ChangeLogIndex.CreateEmpty(timeline);
        while (true)
        {
            TimelineChanges changes;
            try
            {
                changes = await timelineService.GetNewPublicChangesAsync(timeline.TimelineKey, index.LastChangeId, ChangesPerRead, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (DBConcurrencyException)
            {
                // published anew meanwhile: the indexed change ids belong to the old log
                index = ChangeLogIndex.CreateEmpty(await timelineService.GetTimelineAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false)
                    ?? throw new TimelineNotFoundException(timeline.TimelineKey));
                continue;
            }

            if (changes.Timeline.PublishKey != index.PublishKey)
            {
                index = ChangeLogIndex.CreateEmpty(changes.Timeline);
                continue;
            }

            if (changes.Changes.Length == 0)
            {
                break;
            }

            index = index.Apply(changes.Changes);
        }

        _indexes[timeline.TimelineKey] = index;
        return index;
    }
}
