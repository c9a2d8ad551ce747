/*
 * Exchanges either an authorization code or a refresh token for tokens by posting a form to
 * Google's OAuth token endpoint. Both public methods pass into one private method that builds the
 * form body, picking the grant type from which argument is set, and then parses the JSON reply
 * into AuthenticationTokens. A non-success status becomes an HttpRequestException carrying the
 * response body text and the status code.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.GoogleCalendar.Authentication;

public class AuthenticationApi(IHttpClientFactory httpClientFactory)
{
	private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;

	/// <summary>
	/// The redirect URI sent here must match the one used when the user was sent to the consent
	/// page.
	/// </summary>
	public async Task<AuthenticationTokens?> GetAuthenticationTokensFromAuthorizationCodeAsync(
		string clientId, string clientSecret, string redirectUri, string authorizationCode, CancellationToken cancellationToken = new CancellationToken())
		=> await GetAuthenticationTokensAsync(clientId, clientSecret, redirectUri, authorizationCode,
			null, cancellationToken).ConfigureAwait(false);

	public async Task<AuthenticationTokens?> GetAuthenticationTokensFromRefreshAsync(
		string clientId, string clientSecret, string refreshToken, CancellationToken cancellationToken = new CancellationToken())
		=> await GetAuthenticationTokensAsync(clientId, clientSecret, null, null,
			refreshToken, cancellationToken).ConfigureAwait(false);

	private async Task<AuthenticationTokens> GetAuthenticationTokensAsync(
		string clientId, string clientSecret, string? redirectUri, string? authorizationCode,
		string? refreshToken, CancellationToken cancellationToken = new CancellationToken())
	{
		var body = new Dictionary<string, string>()
		{
			{ "client_id", clientId },
			{ "client_secret", clientSecret },
		};
		// The authorization-code grant is used only when a code is given and no refresh token is;
		// any other combination falls to the refresh-token grant.
		if (refreshToken == null && authorizationCode != null)
		{
			body.Add("redirect_uri", redirectUri!);
			body.Add("code", authorizationCode);
			body.Add("grant_type", "authorization_code");
		}
		else
		{
			body.Add("refresh_token", refreshToken!);
			body.Add("grant_type", "refresh_token");
		}

		var content = new FormUrlEncodedContent(body);
		// A fresh client comes from the factory for each request and is disposed when the method
		// ends.
		using var httpClient = _httpClientFactory.CreateClient();
		var response = await httpClient.PostAsync(
			"https://oauth2.googleapis.com/token", content, cancellationToken).ConfigureAwait(false);
		if (!response.IsSuccessStatusCode)
		{
			throw new HttpRequestException(
				await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false),
				null, response.StatusCode);
		}

		return (await response.Content.ReadFromJsonAsync<AuthenticationTokens>(cancellationToken).ConfigureAwait(false))!;
	}
}
