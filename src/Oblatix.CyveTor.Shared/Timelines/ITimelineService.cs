using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// The stored timelines and their public change logs.
/// </summary>
public interface ITimelineService
{
    Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken = default);

    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default);

    Task<Timeline?> GetTimelineBySingleInstanceKeyAsync(string singleInstanceKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates the timeline, or publishes it anew (new publish key, empty change log) where its owner already has
    /// one under the key. Other timelines the device published with the same schema are disconnected.
    /// </summary>
    Task<Timeline> CreateTimelineAsync(CreateTimeline create, CancellationToken cancellationToken = default);

    /// <summary>
    /// Up to <paramref name="maxChangeCount"/> public changes after the one with <paramref name="afterChangeId"/> (null:
    /// from the first); throws <see cref="TimelineNotFoundException"/> where there is no such timeline or public change log and
    /// <see cref="System.Data.DBConcurrencyException"/> where the log has no change with the id.
    /// </summary>
    Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence? afterChangeId, int maxChangeCount,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Appends the changes to the timeline's public change log (by <paramref name="createdBy"/>, null: the owner)
    /// and, with <paramref name="updateTimelineEnvironment"/>, stores what the client says of its environment.
    /// </summary>
    Task<Timeline> AddChangesAsync(Timeline timeline, Change[] changes, CreatedByStamp? createdBy, SystemEnvironment? clientEnvironment,
        bool updateTimelineEnvironment, CancellationToken cancellationToken = default);

    Task<Timeline> SetPropertyUpdatesAsync(Timeline timeline, TimelinePropertyUpdates propertyUpdates, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes the timeline, if there is one, and logs why and by whom (<paramref name="deletedBy"/> null: by the server).
    /// </summary>
    Task DeleteTimelineAsync(string timelineKey, string reason, CreatedByStamp? deletedBy, CancellationToken cancellationToken = default);
}
