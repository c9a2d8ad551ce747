using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;
using ClientSettingsRecord = Oblatix.CyveTor.Server.ClientSettings.ClientSettings;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The trackers' settings (<c>clientSettings</c>) and the deployment file they are set up with
/// (<c>deployment.content</c>).
/// </summary>
public static class ClientSettingsExtensions
{
    private const string ClientSettingsKey = "clientSettings";
    private const string DeploymentContentKey = "deployment.content";

    /// <summary>
    /// The stored client settings; null until the settings migration of a new database stores them.
    /// </summary>
    public static ClientSettingsRecord? GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<ClientSettingsRecord?>(ClientSettingsKey);

    /// <summary>
    /// The client settings to change: the stored ones, else empty ones.
    /// </summary>
    public static ClientSettingsRecord GetClientSettings(this IGlobalAppSettingsUpdater updater) =>
        updater.Get<ClientSettingsRecord?>(ClientSettingsKey) ?? new ClientSettingsRecord(null, null);

    public static void SetClientSettings(this IGlobalAppSettingsWriter writer, ClientSettingsRecord value) => writer.Update(ClientSettingsKey, value);

    /// <summary>
    /// The stored deployment file, else an empty one: the defaults.
    /// </summary>
    public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DeploymentFileDto?>(DeploymentContentKey) ?? new DeploymentFileDto();

    /// <summary>
    /// Stores the deployment file; null removes it.
    /// </summary>
    public static void SetDeploymentContent(this IGlobalAppSettingsWriter writer, DeploymentFileDto? value) => writer.Update(DeploymentContentKey, value);
}
