namespace Oblatix.CyveTor.Shared.AppSettings;

public static class ServerUrlSettingsExtensions
{
    /// <summary>
    /// The address the server is reached at: the one set (setting <c>web.serverUrl</c>), else the one it listens on.
    /// </summary>
    public static string GetActualServerUrl(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string>("web.serverUrl") ?? snapshot.Get<string>("web.listeningUrl") ?? string.Empty;

    /// <summary>
    /// Whether the server's address may be changed here: not in the cloud, where it is fixed, and where the settings
    /// can be changed at run time.
    /// </summary>
    public static bool CanUpdateServerUrl(this IGlobalAppSettingsSnapshot snapshot, bool isCloud) => !isCloud && snapshot.CanUpdate("web.serverUrl");

    public static void SetServerUrl(this IGlobalAppSettingsWriter writer, string value) => writer.Update("web.serverUrl", value);
}
