using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// The stored timelines.
/// </summary>
public interface ITimelineService
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default);

    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes the timeline, if there is one, and logs why and by whom (<paramref name="deletedBy"/> null: by the server).
    /// </summary>
    Task DeleteTimelineAsync(string timelineKey, string reason, CreatedByStamp? deletedBy, CancellationToken cancellationToken = default);
}
