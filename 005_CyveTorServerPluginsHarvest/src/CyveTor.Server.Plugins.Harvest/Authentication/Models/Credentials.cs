namespace CyveTor.Server.Plugins.Harvest.Authentication.Models;

/// <summary>
/// Credentials for connecting to Harvest.
/// </summary>
public record Credentials(string AccessToken, string RefreshToken);
