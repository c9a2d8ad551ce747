using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Harvest.Authentication.Models;

/// <summary>
/// Harvest credentials.
/// </summary>
/// <param name="AccessToken">Access token.</param>
/// <param name="RefreshToken">Refresh token.</param>
/// <param name="ExpiresInSeconds">Seconds to expiration.</param>
public record HarvestCredentials(string AccessToken, string RefreshToken, int ExpiresInSeconds)
{
    /// <summary>
    /// Creates Harvest credentials from dto.
    /// </summary>
    public static HarvestCredentials CreateFromDto(HarvestCredentialsDto dto) {
        // Field for field copy of the token response. expires_in is a count of seconds from now;
        // the caller adds it to the current UTC time to get an absolute expiry.
        return new HarvestCredentials(dto.AccessToken, dto.RefreshToken, dto.ExpiresIn);
    }
}

/// <summary>
/// Dto for Harvest credentials.
/// </summary>
public record HarvestCredentialsDto([property: JsonPropertyName("access_token")] string AccessToken, [property: JsonPropertyName("refresh_token")] string RefreshToken, [property: JsonPropertyName("expires_in")] int ExpiresIn);
