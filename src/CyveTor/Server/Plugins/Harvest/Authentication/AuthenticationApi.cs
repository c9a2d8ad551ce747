/*
 * Posts the client id, secret, redirect URI and authorization code as JSON to Harvest's token
 * endpoint and maps the reply to HarvestCredentials. A non-success status throws an
 * HttpRequestException carrying the response body and the status code.
 */
using System.Net.Http.Json;
using CyveTor.Server.Plugins.Harvest.Authentication.Models;

namespace CyveTor.Server.Plugins.Harvest.Authentication;

/// <summary>
/// Harvest's OAuth token endpoint: exchanges an authorization code for tokens.
/// </summary>
public class AuthenticationApi(IHttpClientFactory httpClientFactory)
{
    /// <summary>
    /// OAuth 2.0 requires this redirect URI to match the one sent in the authorization request, so
    /// callers pass the session's configured value.
    /// </summary>
    public async Task<HarvestCredentials> GetAuthenticationTokensFromAuthorizationCodeAsync(string clientId, string clientSecret,
        string redirectUri, string authorizationCode, CancellationToken cancellationToken)
    {
        using var httpClient = httpClientFactory.CreateClient();
        var response = await httpClient.PostAsync("https://id.getharvest.com/api/v2/oauth2/token",
            JsonContent.Create(new GetAccessTokenFromCodeRequest(clientId, clientSecret, redirectUri, authorizationCode)), cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), null, response.StatusCode);
        }
        // A body that deserializes to null also throws, so every returned value comes from a
        // parsed reply.
        var dto = await response.Content.ReadFromJsonAsync<HarvestCredentialsDto>(cancellationToken).ConfigureAwait(false)
            ?? throw new HttpRequestException("Harvest returned no tokens.");
        return HarvestCredentials.CreateFromDto(dto);
    }
}
