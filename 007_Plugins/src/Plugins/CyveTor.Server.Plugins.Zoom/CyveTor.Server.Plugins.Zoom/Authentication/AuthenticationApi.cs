/*
 * Exchanges client credentials at Zoom's OAuth token endpoint for an AuthenticationTokens result,
 * either from an authorization code or from a refresh token. Both public methods funnel into one
 * private method, which builds the grant URL, authenticates the client with HTTP Basic and
 * deserializes the JSON reply.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CyveTor.Server.Plugins.Zoom.Authentication;

public class AuthenticationApi
{
    private readonly IHttpClientFactory _httpClientFactory;

    public AuthenticationApi(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<AuthenticationTokens> GetAuthenticationTokensFromAuthorizationCodeAsync(string clientId, string clientSecret, string redirectUrl, string authorizationCode,
        CancellationToken cancellationToken = default)
    {
        return await GetAuthenticationTokensAsync(clientId, clientSecret, redirectUrl, authorizationCode, null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<AuthenticationTokens> GetAuthenticationTokensFromRefreshAsync(string clientId, string clientSecret, string refreshToken, CancellationToken cancellationToken = default)
    {
        return await GetAuthenticationTokensAsync(clientId, clientSecret, null, null, refreshToken, cancellationToken).ConfigureAwait(false);
    }

    private async Task<AuthenticationTokens> GetAuthenticationTokensAsync(string clientId, string clientSecret, string redirectUrl, string authorizationCode, string refreshToken, CancellationToken cancellationToken = default)
    {
        string url;
        // The authorization-code grant is chosen only when no refresh token is given and a code
        // is. Every other combination, including both being null, falls through to the
        // refresh-token grant.
        if (refreshToken == null && authorizationCode != null)
        {
            url = "https://zoom.us/oauth/token?grant_type=authorization_code&code=" + authorizationCode + "&redirect_uri=" + redirectUrl;
        }
        else
        {
            url = "https://zoom.us/oauth/token?grant_type=refresh_token&refresh_token=" + refreshToken;
        }
        
        var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", SecretAndIdToBase64(clientId, clientSecret));
      
        using var httpClient = _httpClientFactory.CreateClient();
        var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A non-success status becomes an HttpRequestException. Its message is the raw
            // response body and it carries the status code, so callers can inspect both.
            throw new HttpRequestException(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), null, response.StatusCode);
        }
        return await response.Content.ReadFromJsonAsync<AuthenticationTokens>(cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    private string SecretAndIdToBase64(string clientId, string clientSecret)
    {
        // Builds the HTTP Basic credential: "id:secret" is encoded as UTF-8 and then Base64. For
        // example, id "a" and secret "b" are sent as the Base64 of "a:b".
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret));
    }
}
