using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;

/// <summary>
/// Redirects back to the frontend sign-in page, with an explicit failure state when the
/// external side answered without a valid identity, and builds post-sign-in targets and
/// validates the return URL the sign-in page returns to.
/// </summary>
public static class SignInRedirectHelper
{
    public static void RedirectToSignIn(HttpContext context, string? returnUrl, bool failed) =>
        context.Response.Redirect(GetSignInUrl(context.Request, returnUrl, failed));

    /// <summary>
    /// Builds the frontend sign-in URL under the request's path base: the sign-in page,
    /// the sign-in-failed error state when asked, and the URL to continue to afterwards.
    /// </summary>
    public static string GetSignInUrl(HttpRequest request, string? returnUrl, bool failed)
    {
        // The path base keeps the URL valid when the app is hosted under a sub-path. For example,
        // PathBase "/app" gives "/app/sign-in".
        var basePath = request.PathBase.Add("/sign-in").ToString();
        var parameters = new Dictionary<string, string?>();
        if (failed)
        {
            parameters["error"] = "sign-in-failed";
        }
        // An empty string is still added, as "returnUrl=".
        if (returnUrl is not null)
        {
            parameters["returnUrl"] = returnUrl;
        }
        // With failed true and returnUrl "/x", this gives
        // "/app/sign-in?error=sign-in-failed&returnUrl=%2Fx". With no parameters it gives the bare
        // path.
        return parameters.Count == 0
            ? basePath
            : QueryHelpers.AddQueryString(basePath, parameters);
    }

    /// <summary>
    /// The post-sign-in target: the given return URL, or the server root under the
    /// request's path base when there is none.
    /// </summary>
    public static string GetPostSignInUrl(HttpRequest request, string? returnUrl) =>
        returnUrl ?? request.PathBase.Add("/").ToString();

    /// <summary>
    /// The returnUrl of the request when it is a local application URL, null otherwise.
    /// </summary>
    public static string? GetLocalReturnUrl(HttpRequest request) =>
        GetLocalReturnUrl(request.Query["returnUrl"].FirstOrDefault());

    /// <summary>
    /// The return URL when it is a local application URL, null otherwise: a single leading
    /// slash (not a scheme-relative "//host" or "/\host" open redirect) and no control
    /// characters, which could terminate a header.
    /// </summary>
    public static string? GetLocalReturnUrl(string? returnUrl) =>
        string.IsNullOrEmpty(returnUrl) ||
        returnUrl[0] != '/' ||
        (returnUrl.Length > 1 && (returnUrl[1] == '/' || returnUrl[1] == '\\')) ||
        returnUrl.Any(char.IsControl)
            ? null
            : returnUrl;
}
