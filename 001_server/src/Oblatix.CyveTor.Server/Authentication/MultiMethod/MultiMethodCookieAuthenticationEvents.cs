using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Cookie events validating the MultiMethod principal on every request. Redirects of a JavaScript request are
/// flagged so the client can follow them instead of failing on an unreadable cross-origin response.
/// </summary>
internal class MultiMethodCookieAuthenticationEvents : CookieAuthenticationEvents
{
    public const string SignInLocationHeader = "CyveTor-Auth-SignInLocation";

    private readonly UserCache _userCache;
    private readonly GlobalAppSettings _appSettings;
    private readonly AuthMethodRegistry _authMethodRegistry;
    private readonly AccountStatusRecheckService _accountStatusRecheckService;

    public MultiMethodCookieAuthenticationEvents(
        UserCache userCache,
        GlobalAppSettings appSettings,
        AuthMethodRegistry authMethodRegistry,
        AccountStatusRecheckService accountStatusRecheckService)
    {
        _userCache = userCache;
        _appSettings = appSettings;
        _authMethodRegistry = authMethodRegistry;
        _accountStatusRecheckService = accountStatusRecheckService;
    }

    public override async Task ValidatePrincipal(CookieValidatePrincipalContext context)
    {
        // A principal without a method identity cannot be checked against any account, so its
        // cookie is cleared and not just rejected for this request.
        var principal = context.Principal!;
        var identity = principal.GetMultiMethodIdentity();
        if (identity == null)
        {
            await SignOutAsync(context).ConfigureAwait(false);
            return;
        }

        // A disabled method invalidates every session established through it.
        if (!_authMethodRegistry.IsOffered(identity.MethodType, _appSettings.GetSnapshot()))
        {
            await SignOutAsync(context).ConfigureAwait(false);
            return;
        }

        var user = _userCache.GetMultiMethodUser(identity.MethodType, identity.ExternalKey);
        var method = user == null ? null : MultiMethodUserLookup.FindBoundMethod(user, identity.MethodType, identity.ExternalKey);
        // The session stays valid only while the user is found, the bound method has a stamp, the
        // subject claim equals the user key and auth_stamp equals the stored stamp. Changing a
        // method's stamp therefore ends every session established through it.
        if (user == null
            || method?.SecurityStamp == null
            || user.UserKey != principal.GetClaim(OpenIddictConstants.Claims.Subject)
            || method.SecurityStamp != principal.GetClaim("auth_stamp"))
        {
            await SignOutAsync(context).ConfigureAwait(false);
            return;
        }

        // The account statuses are re-checked on every request; a blocked account is turned into an ordinary
        // redirect below.
        if (!await _accountStatusRecheckService.IsUsableAsync(user, method, context.HttpContext.RequestAborted).ConfigureAwait(false))
        {
            // No sign-out here, so the cookie stays. The marker tells GetBrowserSignInUri to keep
            // the configured redirect instead of the default method path.
            context.HttpContext.Items[_blockedItemKey] = true;
            context.RejectPrincipal();
        }
    }

    private static async Task SignOutAsync(CookieValidatePrincipalContext context)
    {
        context.RejectPrincipal();
        await context.HttpContext.SignOutAsync("MultiMethodCookies").ConfigureAwait(false);
    }

    public override Task RedirectToLogin(RedirectContext<CookieAuthenticationOptions> context)
    {
        if (ApiHelper.IsJavascriptRequest(context.Request))
        {
            // The sign-in location is handed back in a header instead of a redirect and the client performs a
            // fresh request there.
            context.Response.StatusCode = 403;
            // Only the path goes in the header. Scheme, host and the query string, including any
            // return URL, are dropped.
            var signInLocation = new Uri(GetBrowserSignInUri(context));
            context.Response.Headers.Append(SignInLocationHeader, signInLocation.AbsolutePath);
        }
        else if (ApiHelper.IsNonBrowserRequest(context.Request))
        {
            // Non-browser callers get a bare 401 with no redirect.
            context.Response.StatusCode = 401;
        }
        else
        {
            context.Response.Redirect(GetBrowserSignInUri(context));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Answers a denied access with a plain 403 instead of a redirect.
    /// </summary>
    public override Task RedirectToAccessDenied(RedirectContext<CookieAuthenticationOptions> context)
    {
        context.Response.StatusCode = 403;
        return Task.CompletedTask;
    }

    /// <summary>
    /// A private object instance used as the Items key cannot collide with string keys set by other
    /// components.
    /// </summary>
    private static readonly object _blockedItemKey = new();

    private string GetBrowserSignInUri(RedirectContext<CookieAuthenticationOptions> context)
    {
        // A blocked account and a request on the built-in sign-in page keep the configured redirect.
        if (context.HttpContext.Items.ContainsKey(_blockedItemKey) || context.Request.Path.Equals(new PathString("/sign-in")))
            return context.RedirectUri;

        var defaultPath = _authMethodRegistry.GetDefaultSignInPath(_appSettings.GetSnapshot());
        // Null means there is no default sign-in path to use, so the configured redirect is kept.
        if (defaultPath == null)
            return context.RedirectUri;

        // Only the path is replaced, so the scheme, host and query of the configured redirect
        // survive. With PathBase "/app" and default path "/signin-x", the path becomes
        // "/app/signin-x".
        var builder = new UriBuilder(context.RedirectUri)
        {
            Path = context.Request.PathBase.Add(defaultPath).ToString(),
        };
        return builder.Uri.AbsoluteUri;
    }
}
