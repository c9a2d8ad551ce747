namespace CyveTor.Server.Plugins.Harvest.Authentication.Models;

/// <summary>
/// Request for getting access token from code.
/// </summary>
public record GetAccessTokenFromCodeRequest(
    string client_id,
    string client_secret,
    string redirect_uri,
    string code)
{
    /// <summary>
    /// Grant type for authorization code.
    /// </summary>
    public string grant_type { get; init; } = "authorization_code";
}
