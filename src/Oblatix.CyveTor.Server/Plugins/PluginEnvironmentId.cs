namespace Oblatix.CyveTor.Server.Plugins;

/// <summary>
/// The environment id of the timelines a plugin creates: the plugin's device id, per tenant where there are tenants.
/// </summary>
public static class PluginEnvironmentId
{
    public static string Create(string deviceId, int? tenantUserId) =>
        tenantUserId is { } userId ? $"{deviceId}-{userId}" : deviceId;
}
