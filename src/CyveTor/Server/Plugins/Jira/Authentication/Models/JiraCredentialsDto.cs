using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Jira.Authentication.Models;

/// <summary>
/// The tokens Jira's OAuth token endpoint returns; a refresh may return no new refresh token.
/// </summary>
public record JiraCredentialsDto(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string? RefreshToken,
    [property: JsonPropertyName("expires_in")] int ExpiresIn);
