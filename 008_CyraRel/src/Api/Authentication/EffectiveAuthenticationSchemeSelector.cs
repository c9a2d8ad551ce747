/*
 * Chooses the authentication scheme that the policy scheme forwards each request to, based on the
 * effective authentication type read at request time.
 */
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Authentication;

public class EffectiveAuthenticationSchemeSelector(IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader)
{
    public string Select(HttpContext context)
    {
        // Every type other than MultiMethod and CyveTor, Default included, is forwarded to
        // "Windows".
        return effectiveAuthenticationTypeReader.Value switch
        {
            ServerAuthenticationType.MultiMethod => SelectMultiMethod(context),
            ServerAuthenticationType.CyveTor => ServerAuthenticationSchemes.Cookies,
            _ => "Windows"
        };
    }

    /// <summary>
    /// The order matters. A bearer header wins, even an empty one. A session cookie comes next, and
    /// JavaScript or browser requests also get the cookie scheme. Only the remaining non-browser
    /// requests fall through to OpenIddict validation.
    /// </summary>
    private static string SelectMultiMethod(HttpContext context)
    {
        if (context.Request.GetBearerToken() != null)
            return "MultiMethodBearer";

        if (context.Request.Cookies.ContainsKey("CyveTor.Session"))
            return "MultiMethodCookies";

        if (ApiHelper.IsJavascriptRequest(context.Request) || !ApiHelper.IsNonBrowserRequest(context.Request))
            return "MultiMethodCookies";

        return "OpenIddict.Validation.AspNetCore";
    }
}
