namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The server as a device of its own timelines: its environment id and the device name shown for it.
/// </summary>
public record ServerEnvironment(string? EnvironmentId, string DeviceName);
