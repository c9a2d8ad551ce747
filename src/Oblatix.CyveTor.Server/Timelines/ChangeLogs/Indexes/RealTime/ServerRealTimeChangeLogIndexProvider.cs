using System.Collections.Concurrent;
using System.Data;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

namespace Oblatix.CyveTor.Server.Timelines.ChangeLogs.Indexes.RealTime;

/// <summary>
/// Keeps the change log index of each timeline in memory and brings it up to date with the changes stored since,
/// each time it is asked for; a timeline published anew is indexed from its start. A rebuild drops an index and reads
/// it anew in the background, showing how far it has read.
/// </summary>
public class ServerRealTimeChangeLogIndexProvider(ITimelineService timelineService, ILogger<ServerRealTimeChangeLogIndexProvider> logger)
    : IRealTimeChangeLogIndexProvider
{
    private const int ChangesPerRead = 1000;

    private readonly ConcurrentDictionary<string, ChangeLogIndex> _indexes = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, ChangeLogIndex> _rebuilding = new(StringComparer.Ordinal);

    public async Task<ChangeLogIndex> GetIndexAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        var index = _indexes.TryGetValue(timeline.TimelineKey, out var cached) && cached.PublishKey == timeline.PublishKey
            ? cached
            : ChangeLogIndex.CreateEmpty(timeline);
        index = await ReadAsync(timeline, index, _ => { }, cancellationToken).ConfigureAwait(false);
        _indexes[timeline.TimelineKey] = index;
        return index;
    }

    public void Rebuild(Timeline timeline)
    {
        var key = timeline.TimelineKey;
        _indexes.TryRemove(key, out _);
        var empty = _rebuilding[key] = ChangeLogIndex.CreateEmpty(timeline);
        _ = Task.Run(async () =>
        {
            try
            {
                _indexes[key] = await ReadAsync(timeline, empty, index => _rebuilding[key] = index, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // left without an index, the timeline is read again when next asked for
                logger.LogWarning(e, "The index of timeline {TimelineKey} could not be rebuilt.", key);
            }
            finally
            {
                _rebuilding.TryRemove(key, out _);
            }
        });
    }

    public ChangeLogIndex? GetRebuildingIndex(Timeline timeline) => _rebuilding.GetValueOrDefault(timeline.TimelineKey);

    private async Task<ChangeLogIndex> ReadAsync(Timeline timeline, ChangeLogIndex index, Action<ChangeLogIndex> onRead,
        CancellationToken cancellationToken)
    {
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
            onRead(index);
        }

        return index;
    }
}
