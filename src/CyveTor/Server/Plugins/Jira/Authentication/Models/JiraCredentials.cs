namespace CyveTor.Server.Plugins.Jira.Authentication.Models;

/// <summary>
/// Jira tokens: the access token, the refresh token, seconds until the access token expires and, for Jira Cloud,
/// the id of the site they give access to.
/// </summary>
public record JiraCredentials(string AccessToken, string RefreshToken, int ExpiresInSeconds, string? CloudId)
{
    public static JiraCredentials CreateFromDto(JiraCredentialsDto dto, string? cloudId) =>
        new(dto.AccessToken, dto.RefreshToken ?? throw new ArgumentException("Jira returned no refresh token.", nameof(dto)), dto.ExpiresIn, cloudId);
}
