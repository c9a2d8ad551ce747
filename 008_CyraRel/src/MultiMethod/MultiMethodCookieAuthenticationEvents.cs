/*
 * Checks each cookie-authenticated request's principal against the cached user and the sign-in
 * method bound to it, and signs out when the method is no longer offered, the user or binding is
 * gone, or the subject or stamp claims differ. An account that fails the status recheck is only
 * rejected, and the request is marked through an item key. GetBrowserSignInUri reads that mark
 * later in the same request and keeps the framework's redirect instead of switching to the default
 * sign-in path. Login challenges answer by request kind: JavaScript calls get 403 plus a header,
 * non-browser clients get 401, and browsers are redirected.
 */
using System;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

internal class MultiMethodCookieAuthenticationEvents(
    UserCache                   userCache,
    GlobalAppSettings           appSettings,
    AuthMethodRegistry          authMethodRegistry,
    AccountStatusRecheckService accountStatusRecheckService)
:CookieAuthenticationEvents
{
    public const string SignInLocationHeader = "CyveTor-Auth-SignInLocation";

    /// <summary>
    /// A private object instance as the Items key cannot collide with string keys that other code
    /// puts in HttpContext.Items.
    /// </summary>
    static readonly object _blockedItemKey = new();

    public override async Task ValidatePrincipal(CookieValidatePrincipalContext context)
    {
        var principal = context.Principal;

        if (principal!.GetMultiMethodIdentity() is not {} identity) {
            await SignOutAsync(context).ConfigureAwait(false);
            return;
        }

        if (!authMethodRegistry.IsOffered(identity.MethodType, appSettings.GetSnapshot())) {
            await SignOutAsync(context).ConfigureAwait(false);
            return;
        }

        var user = userCache.GetMultiMethodUser(identity.MethodType, identity.ExternalKey);
        var bound = user == null
            ? null
            : MultiMethodUserLookup.FindBoundMethod(user, identity.MethodType, identity.ExternalKey);

        // Comparing the auth_stamp claim with the bound method's SecurityStamp means that changing
        // the stored stamp invalidates every cookie issued before the change.
        if (user == null || bound?.SecurityStamp == null
                         || user.UserKey      != principal.GetClaim(OpenIddictConstants.Claims.Subject)
                         || bound.SecurityStamp != principal.GetClaim("auth_stamp")) {
            await SignOutAsync(context).ConfigureAwait(false);
            return;
        }

        var usable = await accountStatusRecheckService
            .IsUsableAsync(user, bound, context.HttpContext.RequestAborted)
            .ConfigureAwait(false);

        if (!usable) {
            // Unlike SignOutAsync, this does not clear the cookie; it only sets the mark that
            // GetBrowserSignInUri checks.
            context.HttpContext.Items[_blockedItemKey] = true;
            context.RejectPrincipal();
        }
    }

    static async Task SignOutAsync(CookieValidatePrincipalContext context)
    {
        context.RejectPrincipal();
        await context.HttpContext.SignOutAsync(
            "MultiMethodCookies").ConfigureAwait(false);
    }

    public override Task RedirectToLogin(RedirectContext<CookieAuthenticationOptions> context)
    {
        if (context.Request.IsJavascriptRequest()) {
            context.Response.StatusCode = 403;
            var redirectUri    = new Uri(GetBrowserSignInUri(context));
            // Only the path goes into the header, so the scheme, host and query string of the
            // sign-in URI are dropped.
            var notifyLocation = redirectUri.AbsolutePath;
            context.Response.Headers.Append(SignInLocationHeader, notifyLocation);
        }
        else if (context.Request.IsNonBrowserRequest()) {
            context.Response.StatusCode = 401;
        }
        else {
            context.Response.Redirect(GetBrowserSignInUri(context));
        }

        return Task.CompletedTask;
    }

    public override Task RedirectToAccessDenied(RedirectContext<CookieAuthenticationOptions> context)
    {
        context.Response.StatusCode = 403;
        return Task.CompletedTask;
    }

    string GetBrowserSignInUri(RedirectContext<CookieAuthenticationOptions> context)
    {
        // Requests for blocked accounts, and requests already on /sign-in, keep the framework's
        // RedirectUri unchanged.
        if (context.HttpContext.Items.ContainsKey(_blockedItemKey)
         || context.Request.Path.Equals("/sign-in"))
            return context.RedirectUri;

        var signInPath = authMethodRegistry.GetDefaultSignInPath(appSettings.GetSnapshot());
        if (signInPath == null)
            return context.RedirectUri;

        var uriBuilder = new UriBuilder(context.RedirectUri);
        // Only the path is replaced, so the scheme, host and query of RedirectUri stay; PathBase
        // "/app" with sign-in path "/login/x" gives the path "/app/login/x".
        uriBuilder.Path = (context.Request.PathBase + (PathString)signInPath).ToString();
        return uriBuilder.Uri.AbsoluteUri;
    }
}
