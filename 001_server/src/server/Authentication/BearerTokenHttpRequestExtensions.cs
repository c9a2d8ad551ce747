/*
 * Reads the Authorization header and returns its parameter only for the Bearer scheme, compared
 * without regard to case; any other scheme or an unparsable header gives null.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.Authentication;

public static class BearerTokenHttpRequestExtensions
{
	public static string? GetBearerToken(this HttpRequest request)
	{
		if (!System.Net.Http.Headers.AuthenticationHeaderValue.TryParse(request.Headers[HeaderNames.Authorization], out var authenticationHeaderValue) ||
			authenticationHeaderValue is not { Scheme: var scheme } ||
			!scheme.EqualsIgnoringCase("Bearer"))
		{
			return null;
		}

		// "Bearer" with no parameter gives an empty string, so callers can tell a bearer header
		// without a token from no bearer header at all.
		return authenticationHeaderValue.Parameter?.Trim() ?? string.Empty;
	}
}
