namespace CyveTor.Server.Plugins.GoogleCalendar.Settings;

/// <summary>
/// The Google OAuth client the plugin signs in with, and the address Google redirects back to.
/// </summary>
public record Configuration(string ClientId, string ClientSecret, string RedirectUri);
