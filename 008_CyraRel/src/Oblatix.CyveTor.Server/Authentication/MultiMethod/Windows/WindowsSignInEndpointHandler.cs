/*
 * Serves the Windows sign-in endpoint in multi-method mode. It asks the Windows identity service
 * for the caller's identity and branches on the status it gets back. Unavailable gives 404 and
 * ChallengeRequired starts a Windows challenge. InvalidIdentity, or a sign-in that yields no user,
 * redirects to sign-in marked as failed. A successful sign-in redirects to the post-sign-in URL
 * derived from the local return URL.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

public static class WindowsSignInEndpointHandler
{
    public static async Task HandleAsync(HttpContext context)
    {
        if (!context.IsMultiMethod())
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // The return URL is read before any branch, so the challenge, failure and success paths
        // all carry the same value.
        var returnUrl = SignInRedirectHelper.GetLocalReturnUrl(context.Request);
        var identityService = context.RequestServices.GetRequiredService<IWindowsSignInIdentityService>();
        var identityResult = await identityService.AuthenticateAsync(context).ConfigureAwait(false);
        if (identityResult.Status == WindowsSignInIdentityStatus.Unavailable)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        if (identityResult.Status == WindowsSignInIdentityStatus.ChallengeRequired)
        {
            await ChallengeAsync(context, returnUrl).ConfigureAwait(false);
            return;
        }

        if (identityResult.Status == WindowsSignInIdentityStatus.InvalidIdentity)
        {
            SignInRedirectHelper.RedirectToSignIn(context, returnUrl, failed: true);
            return;
        }

        var signInService = context.RequestServices.GetRequiredService<IMultiMethodSignInService>();
        // Only the status checked last is left, so the result is asserted to carry an identity
        // here.
        var identity = identityResult.Identity.MustNotBeNull();
        var user = await signInService.SignInAsync(identity, context.RequestAborted).ConfigureAwait(false);
        if (user is null)
        {
            SignInRedirectHelper.RedirectToSignIn(context, returnUrl, failed: true);
            return;
        }

        context.Response.Redirect(SignInRedirectHelper.GetPostSignInUrl(context.Request, returnUrl));
    }

    private static async Task ChallengeAsync(HttpContext context, string? returnUrl)
    {
        // If the client renders the challenge response instead of retrying with credentials, this
        // URL sends it to sign-in marked as failed.
        var callbackUrl = SignInRedirectHelper.GetSignInUrl(context.Request, returnUrl, failed: true);
        // The challenge sets the status and authenticate header first, and the body written
        // afterwards becomes that response's content.
        await context.ChallengeAsync("Windows").ConfigureAwait(false);
        context.Response.ContentType = "text/html; charset=utf-8";
        // JSON serialization turns the URL into a quoted, escaped string literal that can be
        // placed in the inline script.
        var script = JsonSerializer.Serialize(callbackUrl);
        await context.Response.WriteAsync($"<!doctype html><script>location.replace({script})</script>", context.RequestAborted).ConfigureAwait(false);
    }
}
