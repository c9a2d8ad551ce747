using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.DeviceConnection;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// A timeline that a tracker (or the server) publishes: one per owner, environment (device) and schema.
/// <see cref="PublishKey"/> changes when the timeline is published anew under the same key. A private timeline keeps
/// its changes on its device and has no <see cref="PublicChangeLog"/>; neither has a timeline read from an external
/// <see cref="Source"/>. <see cref="Timestamp"/> and <see cref="LastUpdate"/> come from the stored document.
/// </summary>
public record Timeline(string TimelineKey, string PublishKey, int OwnerId, string EnvironmentId)
{
    public string? SingleInstanceKey { get; init; }
    public string? Name { get; init; }
    public ChangeLogSchema Schema { get; init; } = ChangeLogSchemas.Group;
    public TimelineMaster Master { get; init; }
    public bool IsPrivate { get; init; }
    public TimelineChangeLog? PublicChangeLog { get; init; }
    public TimelineSource? Source { get; init; }
    public TimelineProperty[] Properties { get; init; } = [];
    public SystemEnvironment? CreatedFromEnvironment { get; init; }
    public TimelineConnectionStates ConnectionState { get; init; }

    [JsonIgnore]
    public RandomSequence? Timestamp { get; init; }

    [JsonIgnore]
    public TimelineLastUpdate LastUpdate { get; init; } = new(DateTime.MinValue);

    /// <summary>
    /// The id of the public change log's last change (its starting id while it has none); null without one.
    /// </summary>
    public RandomSequence? GetLastChangeId() => PublicChangeLog?.LastChangeId;

    public TimelineConnectionStates GetConnectionState() => ConnectionState;

    public bool IsTimelinePrivate() => IsPrivate;
}
