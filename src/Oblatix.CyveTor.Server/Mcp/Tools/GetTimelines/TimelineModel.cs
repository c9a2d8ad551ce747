using Oblatix.CyveTor.Shared.Mcp.Tools;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTimelines;

/// <summary>
/// A timeline as the get timelines tool shows and filters it; activity times are local, null where not read or
/// where the timeline has no public activities.
/// </summary>
public record TimelineModel(
    string Key,
    string Type,
    DateTime LastUpdatedUtcTime,
    string? FirstActivityStartTime,
    string? LastActivityEndTime,
    EnvironmentModel? Environment,
    UserModel? Owner);
