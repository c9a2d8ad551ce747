namespace CyveTor.Server.Plugins.Harvest.Authentication.Models;

/// <summary>
/// Request for getting access token from refresh token.
/// </summary>
public record GetAccessTokenFromRefreshTokenRequest(
    string client_id,
    string client_secret,
    string refresh_token)
{
    /// <summary>
    /// Grant type for refresh token.
    /// </summary>
    public string grant_type { get; init; } = "refresh_token";
}
