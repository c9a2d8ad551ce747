namespace CyveTor.Server.Plugins.FreshBooks.Authentication;

/// <summary>
/// A valid FreshBooks access token and the refresh token to keep.
/// </summary>
public record Credentials(string AccessToken, string RefreshToken);
