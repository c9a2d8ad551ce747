namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

/// <summary>
/// Gives the index of a timeline's public change log up to its latest change.
/// </summary>
public interface IRealTimeChangeLogIndexProvider
{
    Task<ChangeLogIndex> GetIndexAsync(Timeline timeline, CancellationToken cancellationToken);

    /// <summary>
    /// Drops the timeline's index and builds it anew from the log's first change, in the background.
    /// </summary>
    void Rebuild(Timeline timeline);

    /// <summary>
    /// The index of a timeline being rebuilt, as far as it is built; null where no rebuild runs.
    /// </summary>
    ChangeLogIndex? GetRebuildingIndex(Timeline timeline);
}
