using Oblatix.CyveTor.Server;

namespace Oblatix.CyveTor.Shared.Timelines.Diagnostics;

/// <summary>
/// Names a timeline's device for display.
/// </summary>
public static class TimelineDeviceExtensions
{
    /// <summary>
    /// The display name of the timeline's environment, or its environment id where the environment is not known.
    /// </summary>
    public static string GetDeviceDisplayName(this Timeline timeline, TimelineEnvironment? environment) =>
        string.IsNullOrEmpty(environment?.DeviceDisplayName) ? timeline.EnvironmentId : environment.DeviceDisplayName;
}
