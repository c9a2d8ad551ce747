using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The settings under <c>environment</c>: the server's environment id, given once at its first start, and its device
/// name (the machine's name where none is set).
/// </summary>
public static class EnvironmentSettingsExtensions
{
    public const string EnvironmentIdKey = "environment.environmentId";

    public static ServerEnvironment GetEnvironment(this IGlobalAppSettingsSnapshot snapshot) =>
        new(snapshot.GetEnvironmentEnvironmentId(), snapshot.Get<string?>("environment.deviceName") ?? Environment.MachineName);

    /// <summary>
    /// The server's environment id; null before the server's first start has given it one.
    /// </summary>
    public static string? GetEnvironmentEnvironmentId(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string?>(EnvironmentIdKey);

    public static void SetEnvironmentDeviceName(this IGlobalAppSettingsWriter writer, string value) => writer.Update("environment.deviceName", value);

    /// <summary>
    /// The server's environment as the timelines it creates record it.
    /// </summary>
    public static SystemEnvironment GetCurrentSystemEnvironment(this IGlobalAppSettingsSnapshot snapshot)
    {
        var environment = snapshot.GetEnvironment();
        return new SystemEnvironment
        {
            ["environmentId"] = environment.EnvironmentId,
            ["deviceSystemName"] = environment.DeviceName,
            ["applicationName"] = SystemInfo.Current.ApplicationName,
            ["applicationVersion"] = SystemInfo.Current.ApplicationVersionString,
            ["operatingSystemName"] = System.Runtime.InteropServices.RuntimeInformation.OSDescription
        };
    }
}
