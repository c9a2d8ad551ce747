namespace CyveTor.Server.Plugins.Jira.Authentication.Models;

/// <summary>
/// Atlassian's token request exchanging an authorization code, in the names of its JSON body.
/// </summary>
public record GetAccessTokenFromCodeRequest(string client_id, string client_secret, string? redirect_uri, string code)
{
    public string grant_type { get; init; } = "authorization_code";
}
