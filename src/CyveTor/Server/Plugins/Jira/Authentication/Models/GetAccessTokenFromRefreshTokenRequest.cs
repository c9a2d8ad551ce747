namespace CyveTor.Server.Plugins.Jira.Authentication.Models;

/// <summary>
/// Atlassian's token request exchanging a refresh token, in the names of its JSON body.
/// </summary>
public record GetAccessTokenFromRefreshTokenRequest(string client_id, string client_secret, string? refresh_token)
{
    public string grant_type { get; init; } = "refresh_token";
}
