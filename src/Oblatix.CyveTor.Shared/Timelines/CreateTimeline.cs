using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// What a new timeline is made from: its key, owner, home environment (the device it belongs to), schema and
/// properties, who writes its changes and the environment it was created from. A timeline with a
/// <see cref="SingleInstanceKey"/> exists once per key (such as a user's server tag timeline); one with a
/// <see cref="Source"/> has its activities read from that external source.
/// </summary>
public record CreateTimeline(
    string TimelineKey,
    string? SingleInstanceKey,
    SystemEnvironment HomeEnvironment,
    int OwnerId,
    string? Name,
    ChangeLogSchema Schema,
    TimelineProperty[] Properties,
    SystemEnvironment CreatedFromEnvironment,
    TimelineMaster Master,
    bool IsPrivate = false,
    TimelineSource? Source = null)
{
    public static CreateTimeline Device(string timelineKey, SystemEnvironment environment, int ownerId, string? name,
        ChangeLogSchema schema, TimelineProperty[]? properties, bool isPrivate) =>
        new(timelineKey, null, environment, ownerId, name, schema, properties ?? [], environment, TimelineMaster.Device, isPrivate);

    public static CreateTimeline ServerMaster(string timelineKey, string? singleInstanceKey, SystemEnvironment serverEnvironment,
        int ownerId, string? name, ChangeLogSchema schema, TimelineProperty[]? properties, SystemEnvironment createdFromEnvironment) =>
        new(timelineKey, singleInstanceKey, serverEnvironment, ownerId, name, schema, properties ?? [], createdFromEnvironment, TimelineMaster.Server);

    public static CreateTimeline External(string timelineKey, string? singleInstanceKey, SystemEnvironment homeEnvironment,
        int ownerId, string? name, ChangeLogSchema schema, TimelineProperty[]? properties, SystemEnvironment createdFromEnvironment, TimelineSource? source = null) =>
        new(timelineKey, singleInstanceKey, homeEnvironment, ownerId, name, schema, properties ?? [], createdFromEnvironment, TimelineMaster.External, Source: source);
}
