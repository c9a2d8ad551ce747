/*
 * Reads and writes the Zoom plugin's settings through settings snapshots and writers: the OAuth
 * app configuration, and the refresh token and Zoom user id written into a user's scope. The
 * client secret and refresh token go through ie.E on every write and ie.D on every read, so
 * callers of the getters get values after ie.D and the setters store them after ie.E.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Zoom.Settings;

/// <summary>
/// The Zoom settings: the OAuth app (global, its secret stored encrypted) and the refresh token of the connected
/// Zoom account (in the user's scope, stored encrypted).
/// </summary>
public static class ZoomSettingsExtensions
{
    /// <summary>
    /// Shared by the getter and the setter, so both use the same key.
    /// </summary>
    private const string ConfigurationKey = "plugins.zoom.configuration";
    private const string RefreshTokenKey = "plugins.zoom.refreshToken";

    /// <summary>
    /// A missing configuration gives null; a stored one comes back as a copy with only the client
    /// secret replaced.
    /// </summary>
    public static Configuration? GetZoomConfiguration(this IGlobalAppSettingsSnapshot snapshot, IE ie) =>
        snapshot.Get<Configuration?>(ConfigurationKey) is { } configuration
            ? configuration with { ClientSecret = ie.D(configuration.ClientSecret) }
            : null;

    public static void SetZoomConfiguration(this IGlobalAppSettingsWriter writer, Configuration configuration, IE ie) =>
        writer.Update(ConfigurationKey, configuration with { ClientSecret = ie.E(configuration.ClientSecret) });

    /// <summary>
    /// A missing token gives null without calling ie.D.
    /// </summary>
    public static string? GetZoomRefreshToken(this IGlobalAppSettingsSnapshot snapshot, IE ie) =>
        snapshot.Get<string?>(RefreshTokenKey) is { } refreshToken ? ie.D(refreshToken) : null;

    public static void SetZoomRefreshToken(this IGlobalAppSettingsWriter writer, string refreshToken, IE ie) =>
        writer.Update(RefreshTokenKey, ie.E(refreshToken));

    /// <summary>
    /// The Zoom user id is written without going through ie, and a null value is passed on to
    /// Update as it is.
    /// </summary>
    public static void SetZoomUserId(this IGlobalAppSettingsWriter writer, string? zoomUserId) =>
        writer.Update("plugins.zoom.userId", zoomUserId);
}
