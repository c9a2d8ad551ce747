using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// An environment (device) that timelines are published from: what its tracker tells of it and whose it is (null:
/// nobody's, such as the server's own). <see cref="DeviceDisplayName"/> tells it apart from the other environments.
/// </summary>
public record TimelineEnvironment(SystemEnvironment Environment, int? OwnerId)
{
    public string DeviceDisplayName { get; init; } = "";
}
