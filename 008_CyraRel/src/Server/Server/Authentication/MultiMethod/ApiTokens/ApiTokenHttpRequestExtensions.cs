/*
 * Returns the request's bearer token only when it starts with the mt_api_ prefix, matched
 * case-sensitively; otherwise returns null.
 */
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public static class ApiTokenHttpRequestExtensions
{
    public static string? GetApiTokenValue(this HttpRequest request)
    {
        var bearerToken = request.GetBearerToken();
        return bearerToken is not null && bearerToken.StartsWith("mt_api_", StringComparison.Ordinal)
            ? bearerToken
            : null;
    }
}
