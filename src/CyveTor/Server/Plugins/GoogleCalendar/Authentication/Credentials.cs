namespace CyveTor.Server.Plugins.GoogleCalendar.Authentication;

/// <summary>
/// A valid Google access token and the refresh token it came from.
/// </summary>
public record Credentials(string AccessToken, string RefreshToken);
