using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.FreshBooks.Authentication;

/// <summary>
/// The tokens FreshBooks's OAuth token endpoint returns.
/// </summary>
public record FreshBooksTokensDto(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("expires_in")] int ExpiresIn);
