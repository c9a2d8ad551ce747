namespace Oblatix.CyveTor.Shared.AppSettings;

public static class ServerUrlSettingsExtensions
{
    /// <summary>
    /// The address the server is reached at: the one set (setting <c>web.serverUrl</c>), else the one it listens on.
    /// </summary>
    public static string GetActualServerUrl(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string>("web.serverUrl") ?? snapshot.Get<string>("web.listeningUrl") ?? string.Empty;
}
