using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Settings;

public static class ServerAppSettingsDefaults
{
    /// <summary>
    /// Makes the server's default settings the defaults against which updated values are compared.
    /// </summary>
    public static void SetServerDefaults(GlobalAppSettings appSettings) =>
        appSettings.Defaults = new DynamicSettings(new DefaultServerSettings().GetValues());
}
