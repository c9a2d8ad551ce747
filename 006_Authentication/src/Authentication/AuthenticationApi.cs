/*
 * Exchanges an OAuth authorization code or a refresh token for Jira credentials over HTTP. Both
 * public methods go through one private routine. It builds the request body, posts it to the token
 * endpoint and parses the JSON reply. For cloud sites it then makes a second call with the new
 * access token to look up the cloud id. The body format depends on isCloud (JSON records for
 * cloud, form fields for a server), but the endpoint depends only on whether serverUrl is set. A
 * non-success HTTP status surfaces as an HttpRequestException carrying the response body.
 */
using System.Net.Http.Json;
using CyveTor.Server.Plugins.Jira.Authentication.Models;
using System.Text.Json;

namespace CyveTor.Server.Plugins.Jira.Authentication;

public class AuthenticationApi
{
    private readonly IHttpClientFactory _httpClientFactory;

    public AuthenticationApi(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<JiraCredentials?> GetAuthenticationTokensFromAuthorizationCodeAsync(bool isCloud, string? serverUrl, string clientId, string clientSecret, string redirectUrl, string authorizationCode, string? codeVerifier, CancellationToken cancellationToken = default)
    {
        // The code flow passes no refresh token, so CreateContent picks the authorization-code
        // grant whenever a code is present.
        return await GetAuthenticationTokensAsync(isCloud, serverUrl, clientId, clientSecret, redirectUrl, authorizationCode, null, codeVerifier, cancellationToken).ConfigureAwait(false);
    }

    public async Task<JiraCredentials?> GetAuthenticationTokensFromRefreshAsync(bool isCloud, string? serverUrl, string clientId, string clientSecret, string refreshToken, CancellationToken cancellationToken = default)
    {
        // No redirect URL, code or verifier is passed here, and with a refresh token set
        // CreateContent picks the refresh grant.
        return await GetAuthenticationTokensAsync(isCloud, serverUrl, clientId, clientSecret, null, null, refreshToken, null, cancellationToken).ConfigureAwait(false);
    }

    private async Task<JiraCredentials?> GetAuthenticationTokensAsync(bool isCloud, string? serverUrl, string clientId, string clientSecret, string? redirectUrl, string? authorizationCode, string? refreshToken, string? codeVerifier, CancellationToken cancellationToken = default)
    {
        var tokenRequestContent = CreateContent(isCloud, clientId, clientSecret, redirectUrl, authorizationCode, refreshToken, codeVerifier);

        // A server URL selects that server's own token endpoint, and null falls back to the
        // Atlassian cloud endpoint.
        var credentialsUrl = serverUrl != null ?
                                    $"{serverUrl}/rest/oauth2/latest/token" :
                                    "https://auth.atlassian.com/oauth/token";
        
        var tokenRequest = new HttpRequestMessage(HttpMethod.Post, credentialsUrl)
        {
            Content = tokenRequestContent
        };

        var credentialsJson = await SendRequestAsync(tokenRequest, cancellationToken).ConfigureAwait(false);

        var credentialsDto = JsonSerializer.Deserialize<JiraCredentialsDto>(credentialsJson);
        // Deserialize yields null when the body is the JSON literal null, and that case returns
        // null to the caller instead of throwing.
        if (credentialsDto == null)
        {
            return null;
        }

        // If the reply omits a refresh token, the one sent in the request is kept, so the caller
        // still holds a usable refresh token. On the code flow this stays null.
        if (credentialsDto.RefreshToken == null)
        {
            credentialsDto = credentialsDto with
            {
                RefreshToken = refreshToken
            };
        }

        string? cloudId = null;

        // Cloud sites need the cloud id for later API calls, and it is fetched with the access
        // token just obtained.
        if (isCloud)
        {
            cloudId = await GetCloudIdAsync(credentialsDto.AccessToken, cancellationToken);
            if (cloudId == null)
            {
                throw new ArgumentNullException(nameof(clientId));
            }
        }

        return JiraCredentials.CreateFromDto(credentialsDto, cloudId);
    }

    private async Task<string?> GetCloudIdAsync(string accessToken, CancellationToken cancellationToken)
    {
        var cloudIdRequest = new HttpRequestMessage(HttpMethod.Get, "https://api.atlassian.com/oauth/token/accessible-resources");
        cloudIdRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

        var cloudIdsJson = await SendRequestAsync(cloudIdRequest, cancellationToken).ConfigureAwait(false);

        var clouds = JsonSerializer.Deserialize<JsonElement[]>(cloudIdsJson);

        // Takes the id of the first resource the token can access and ignores any others.
        return clouds?[0].GetProperty("id").ToString();
    }

    private async Task<string> SendRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using HttpClient httpClient = _httpClientFactory.CreateClient("NoCookiesClient");

        var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that a failure's exception message is the
        // server's error text.
        var jsonResult = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // The status code travels on the exception, so callers can tell a 401 from a 500.
            throw new HttpRequestException(jsonResult, null, response.StatusCode);
        }

        return jsonResult;
    }

    private HttpContent CreateContent(bool isCloud, string clientId, string clientSecret, string? redirectUrl, string? authorizationCode, string? refreshToken, string? codeVerifier)
    {
        if (isCloud)
        {
            // The code grant is chosen only when a code is present and no refresh token is. Any
            // other combination, including both null, falls through to the refresh request.
            if (refreshToken == null && authorizationCode != null)
            {
                var tokenRequest = new GetAccessTokenFromCodeRequest(clientId, clientSecret, redirectUrl, authorizationCode);

                return JsonContent.Create(tokenRequest);
            }

            else
            {
                var tokenRequest = new GetAccessTokenFromRefreshTokenRequest(clientId, clientSecret, refreshToken);

                return JsonContent.Create(tokenRequest);
            }
        }
        else
        {
            // Server PKCE
            if (refreshToken == null && authorizationCode != null)
            {
                // Server tokens use form-encoded fields. Under PKCE, code_verifier must be the
                // verifier whose SHA-256 challenge was sent in the authorize URL.
                var tokenRequest = new Dictionary<string, string>
                {
                    { "grant_type", "authorization_code" },
                    { "code", authorizationCode },
                    { "client_id", clientId },
                    { "client_secret", clientSecret },
                    { "redirect_uri", redirectUrl },
                    { "code_verifier", codeVerifier }
                };

                return new FormUrlEncodedContent(tokenRequest);
            }
            else
            {
                // The refresh request keeps the same form layout as the code grant, with
                // refresh_token in place of code.
                var tokenRequest = new Dictionary<string, string>
                {
                    { "grant_type", "refresh_token" },
                    { "refresh_token", refreshToken },
                    { "client_id", clientId },
                    { "client_secret", clientSecret },
                    { "redirect_uri", redirectUrl },
                    { "code_verifier", "rtoijhiotrjhiotrnhitrnhitrjihjrtiokopekrgpjirengirnhgntrphn" }
                };

                return new FormUrlEncodedContent(tokenRequest);
            }
        }
    }
}
