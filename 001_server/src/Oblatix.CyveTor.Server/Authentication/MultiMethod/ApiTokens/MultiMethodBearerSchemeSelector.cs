/*
 * Chooses the scheme for each bearer request: the API-token handler when GetApiTokenValue finds a
 * value, otherwise OpenIddict validation.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public static class MultiMethodBearerSchemeSelector
{
    public static string Select(HttpContext context)
    {
        return context.Request.GetApiTokenValue() is null
            ? "OpenIddict.Validation.AspNetCore"
            : "MultiMethodApiToken";
    }
}
