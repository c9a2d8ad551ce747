namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// Reads the timelines the current user may access as the query asks.
/// </summary>
public interface ITimelineReader
{
    IAsyncEnumerable<Timeline> GetTimelinesAsync(GetTimelinesQuery query, CancellationToken cancellationToken = default);
}
