using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.FreshBooks.Settings;

/// <summary>
/// The FreshBooks settings: the business synced with, the OAuth app (its secret stored encrypted) and the refresh
/// token of the connection (stored encrypted).
/// </summary>
public static class FreshBooksSettingsExtensions
{
    private const string RefreshTokenKey = "plugins.freshBooks.refreshToken";

    public static FreshBooksSettings? GetFreshBooksSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<FreshBooksSettings?>("plugins.freshBooks.settings");

    public static Configuration? GetFreshBooksConfiguration(this IGlobalAppSettingsSnapshot snapshot, IE ie) =>
        snapshot.Get<Configuration?>("plugins.freshBooks.configuration") is { } configuration
            ? configuration with { ClientSecret = ie.D(configuration.ClientSecret) }
            : null;

    public static string? GetFreshBooksRefreshToken(this IGlobalAppSettingsSnapshot snapshot, IE ie) =>
        snapshot.Get<string?>(RefreshTokenKey) is { } refreshToken ? ie.D(refreshToken) : null;

    public static void SetFreshBooksRefreshToken(this IGlobalAppSettingsWriter writer, string refreshToken, IE ie) =>
        writer.Update(RefreshTokenKey, ie.E(refreshToken));
}
