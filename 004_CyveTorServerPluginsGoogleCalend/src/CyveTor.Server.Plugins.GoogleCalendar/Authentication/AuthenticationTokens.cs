/*
 * Maps the token endpoint's snake_case JSON reply; ExpiresIn is the access token's lifetime in
 * seconds.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.GoogleCalendar.Authentication;

public record AuthenticationTokens(
	[property: JsonPropertyName("access_token")]
	string AccessToken,
	[property: JsonPropertyName("expires_in")]
	int ExpiresIn,
	[property: JsonPropertyName("refresh_token")]
	string RefreshToken);
