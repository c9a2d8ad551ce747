using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Jira.Settings;

/// <summary>
/// The Jira settings: the OAuth app (global, its secret stored encrypted) and, in a user's scope, the refresh token
/// (stored encrypted) and Jira Cloud site of the user's connection.
/// </summary>
public static class JiraSettingsExtensions
{
    private const string RefreshTokenKey = "plugins.jira.refreshToken";
    private const string CloudIdKey = "plugins.jira.cloudId";

    public static Configuration? GetJiraConfiguration(this IGlobalAppSettingsSnapshot snapshot, IE ie) =>
        snapshot.Get<Configuration?>("plugins.jira.configuration") is { } configuration
            ? configuration with { ClientSecret = ie.D(configuration.ClientSecret) }
            : null;

    public static void SetJiraConfiguration(this IGlobalAppSettingsWriter writer, Configuration configuration, IE ie) =>
        writer.Update("plugins.jira.configuration", configuration with { ClientSecret = ie.E(configuration.ClientSecret) });

    public static string? GetJiraRefreshToken(this IGlobalAppSettingsSnapshot snapshot, IE ie) =>
        snapshot.Get<string?>(RefreshTokenKey) is { } refreshToken ? ie.D(refreshToken) : null;

    public static string? GetJiraCloudId(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string?>(CloudIdKey);

    public static void SetJiraCredentials(this IGlobalAppSettingsWriter writer, string refreshToken, string? cloudId, IE ie)
    {
        writer.Update(RefreshTokenKey, ie.E(refreshToken));
        writer.Update(CloudIdKey, cloudId);
    }
}
