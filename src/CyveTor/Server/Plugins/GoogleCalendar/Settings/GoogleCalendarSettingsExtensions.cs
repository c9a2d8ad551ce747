using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.GoogleCalendar.Settings;

/// <summary>
/// The Google Calendar settings: the calendars read, the OAuth client (its secret stored encrypted) and the refresh
/// token of the connected account (stored encrypted).
/// </summary>
public static class GoogleCalendarSettingsExtensions
{
    /// <summary>
    /// The ids of the calendars whose events become activities.
    /// </summary>
    public static string[] GetGoogleCalendarSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string[]?>("plugins.googleCalendar.calendarIds") ?? [];

    public static void SetGoogleCalendarSettings(this IGlobalAppSettingsWriter writer, string[] calendarIds) =>
        writer.Update("plugins.googleCalendar.calendarIds", calendarIds);

    public static Configuration? GetGoogleCalendarConfiguration(this IGlobalAppSettingsSnapshot snapshot, IE ie) =>
        snapshot.Get<Configuration?>("plugins.googleCalendar.configuration") is { } configuration
            ? configuration with { ClientSecret = ie.D(configuration.ClientSecret) }
            : null;

    public static void SetGoogleCalendarConfiguration(this IGlobalAppSettingsWriter writer, Configuration configuration, IE ie) =>
        writer.Update("plugins.googleCalendar.configuration", configuration with { ClientSecret = ie.E(configuration.ClientSecret) });

    public static void SetGoogleCalendarRefreshToken(this IGlobalAppSettingsWriter writer, string refreshToken, IE ie) =>
        writer.Update("plugins.googleCalendar.refreshToken", ie.E(refreshToken));

    public static string? GetGoogleCalendarRefreshToken(this IGlobalAppSettingsSnapshot snapshot, IE ie) =>
        snapshot.Get<string?>("plugins.googleCalendar.refreshToken") is { } refreshToken ? ie.D(refreshToken) : null;
}
