using Oblatix.CyveTor.Shared.Mcp.Tools;

namespace Oblatix.CyveTor.Server.Mcp.Tools;

/// <summary>
/// An environment (device) as MCP tools show and filter it. <see cref="Application"/> and
/// <see cref="OperatingSystem"/> are <c>name;version</c>; <see cref="EnvironmentType"/> is <c>server</c> for an
/// environment that no user owns (such as the server's own) and <c>client</c> otherwise.
/// </summary>
public record EnvironmentModel(
    string Id,
    string Name,
    string? Application,
    string? OperatingSystem,
    string EnvironmentType,
    UserModel? Owner)
{
    public static EnvironmentModel Create(TimelineEnvironment environment, UserModel? owner)
    {
        var values = environment.Environment;
        var application = values.GetValueOrDefault("application") ??
                          (values.ApplicationName is { } name ? $"{name};{values.ApplicationVersion}" : null);
        return new EnvironmentModel(
            values.EnvironmentId ?? string.Empty,
            string.IsNullOrEmpty(environment.DeviceDisplayName) ? values.DeviceSystemName ?? values.EnvironmentId ?? string.Empty : environment.DeviceDisplayName,
            application,
            values.GetValueOrDefault("operatingSystem") ?? values.OperatingSystemName,
            environment.OwnerId == null ? "server" : "client",
            owner);
    }
}
