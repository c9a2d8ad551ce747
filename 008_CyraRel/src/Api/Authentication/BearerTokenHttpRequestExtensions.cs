/*
 * Extracts the bearer token from the Authorization header. It returns null when the header is
 * missing, cannot be parsed or uses a scheme other than Bearer.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.Authentication;

public static class BearerTokenHttpRequestExtensions
{
    public static string? GetBearerToken(this HttpRequest request)
    {
        if (!System.Net.Http.Headers.AuthenticationHeaderValue.TryParse((string?)request.Headers[HeaderNames.Authorization], out var authorization) || authorization is null ||
            !authorization.Scheme.EqualsIgnoringCase("Bearer"))
            return null;

        // "Bearer" with no parameter gives an empty string, not null, so callers that test for
        // null still treat it as a bearer request.
        return authorization.Parameter?.Trim() ?? string.Empty;
    }
}
