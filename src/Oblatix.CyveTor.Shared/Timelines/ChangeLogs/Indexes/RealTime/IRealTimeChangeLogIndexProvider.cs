namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

/// <summary>
/// Gives the index of a timeline's public change log up to its latest change.
/// </summary>
public interface IRealTimeChangeLogIndexProvider
{
    Task<ChangeLogIndex> GetIndexAsync(Timeline timeline, CancellationToken cancellationToken);
}
