/*
 * Starts the Entra sign-in. It answers 404 unless the request is in multi-method mode and the
 * method registry offers "entra" under the current settings. Otherwise it hands challenge
 * properties with the return URL and an optional prompt to the OpenID Connect handler, which sends
 * the browser to Microsoft. The return URL is also kept in the properties' items, which
 * EntraOpenIdConnectEvents reads on the callback. A failing challenge is logged and sent back to
 * the sign-in page as failed, unless the request was aborted, in which case the exception
 * propagates.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;

/// <summary>
/// Starts the Entra sign-in through the OpenID Connect handler.
/// </summary>
public static class EntraSignInEndpointHandler
{
    public static async Task HandleAsync(HttpContext context)
    {
        if (!context.IsMultiMethod() || !IsOffered(context))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        var returnUrl = SignInRedirectHelper.GetLocalReturnUrl(context.Request);

        var properties = new OpenIdConnectChallengeProperties
        {
            RedirectUri = SignInRedirectHelper.GetPostSignInUrl(context.Request, returnUrl)
        };

        // Without a return URL no item is stored, so the events read null on the callback.
        if (returnUrl != null)
        {
            properties.Items[EntraOpenIdConnectEvents.ReturnUrlItem] = returnUrl;
        }

        // Only the account selection prompt is passed on, and only on request.
        var prompt = context.Request.Query["prompt"].FirstOrDefault();
        // Any other prompt value, for example "login", is dropped.
        if (prompt == OpenIdConnectPrompt.SelectAccount)
        {
            properties.Prompt = prompt;
        }

        // The filter skips the fallback when the client has gone, so no redirect is written to an
        // aborted request.
        try
        {
            await context.ChallengeAsync("MultiMethodEntra", properties)
                .ConfigureAwait(false);
        }
        catch (Exception e) when (!context.RequestAborted.IsCancellationRequested)
        {
            context.RequestServices.GetRequiredService<ILoggerFactory>()
                .CreateLogger(typeof(EntraSignInEndpointHandler))
                .LogWarning(e, "Entra sign-in could not be started.");
            SignInRedirectHelper.RedirectToSignIn(context, returnUrl, failed: true);
        }
    }

    /// <summary>
    /// Reads a fresh snapshot on each request, so turning the method off takes effect at once.
    /// </summary>
    private static bool IsOffered(HttpContext context)
    {
        var appSettings = context.RequestServices.GetRequiredService<GlobalAppSettings>();
        var registry = context.RequestServices.GetRequiredService<AuthMethodRegistry>();
        return registry.IsOffered("entra", appSettings.GetSnapshot());
    }
}
