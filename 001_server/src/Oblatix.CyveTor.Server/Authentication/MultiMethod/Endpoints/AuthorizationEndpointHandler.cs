using System;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;

/// <summary>
/// Handles the OpenIddict <c>/connect/authorize</c> request of the multi-method endpoint
/// set. The user's external authentication already happened on a method endpoint; this
/// handler only continues the OpenIddict authorization.
/// </summary>
public static class AuthorizationEndpointHandler
{
    /// <summary>
    /// The OpenIddict authorization endpoint path this handler answers.
    /// </summary>
    public const string EndpointPath = "/connect/authorize";

    private const string ForbiddenPath = "/authentication/forbidden";

    public static async Task<IResult> HandleAsync(HttpContext context)
    {
        if (!context.IsMultiMethod())
        {
            return Results.NotFound();
        }
        var request = context.GetOpenIddictServerRequest()
                      ?? throw new InvalidOperationException("The OpenIddict request cannot be retrieved.");
        // The session cookie written by the method sign-in endpoints. Outside multi-method the
        // handler has already returned 404 above.
        var result = await context.AuthenticateAsync("MultiMethodCookies").ConfigureAwait(false);
        var signedIn = context.ResolveMultiMethodPrincipal(result.Principal, out var refusal);
        if (signedIn is null)
        {
            // Only an inactive account goes to the forbidden page. Every other refusal means there
            // is no usable session, so the user is sent to sign in again.
            return refusal == MultiMethodPrincipalRefusal.AccountNotActive
                ? RedirectToForbidden(context)
                : RedirectToSignIn(context);
        }
        if (!IsAccountChosen(request, signedIn.User))
        {
            return RedirectToSignIn(context);
        }
        return TokenGrants.SignIn(signedIn.User, signedIn.ExternalKey, signedIn.MethodType, request, true);
    }

    /// <summary>
    /// True when the request names the signed-in account in the account_chosen parameter.
    /// The value is <c>1</c> before an account is chosen, where any account is accepted,
    /// and the chosen account's public UserKey afterwards, so an authorize request bound
    /// to a different account is stopped on the next hop.
    /// </summary>
    private static bool IsAccountChosen(OpenIddictRequest request, ServerUser user)
    {
        // A missing parameter gives null and fails both checks, so the user is sent back to sign
        // in.
        var chosen = (string?)request["account_chosen"];
        return chosen == "1" || chosen == user.UserKey;
    }

    private static IResult RedirectToSignIn(HttpContext context)
    {
        var request = context.Request;
        // Carries the full authorize request, query included, so the same request can be replayed
        // after sign-in. For example, "/app/connect/authorize?client_id=x" becomes
        // "%2Fapp%2Fconnect%2Fauthorize%3Fclient_id%3Dx".
        var returnUrl = request.PathBase + request.Path + request.QueryString;
        return Results.Redirect($"{request.PathBase.Add("/sign-in")}?returnUrl={Uri.EscapeDataString(returnUrl)}");
    }

    private static IResult RedirectToForbidden(HttpContext context)
    {
        var uri = context.Request.PathBase.Add(ForbiddenPath);
        return Results.Redirect(uri.ToString());
    }
}
