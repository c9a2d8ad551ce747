using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using static Oblatix.CyveTor.Shared.ObjectAssertionExtensions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;

/// <summary>
/// Handles the OpenIddict token endpoint. Plain OAuth grants go to the matching
/// <see cref="ITokenGrantHandler"/>; the <c>refresh_token</c> / <c>authorization_code</c>
/// grants are re-authorized here from the signed-in principal, so a refreshed token reflects
/// the current account state and profile.
/// </summary>
public static class TokenEndpointHandler
{
    public static async Task<IResult> HandleAsync(HttpContext context)
    {
        // Outside multi-method mode this endpoint answers 404 rather than an OAuth grant error.
        if (!context.IsMultiMethod())
            return Results.NotFound();

        var request = context.GetOpenIddictServerRequest()
                      ?? throw new InvalidOperationException("The OpenIddict request cannot be retrieved.");

        // Plain OAuth2 grants are handled by the matching handler, which validates and issues
        // in one step.
        if (request.GrantType is { } grantType)
        {
            // The first registered handler whose GrantType matches wins. A handler registered for
            // refresh_token or authorization_code would take those grants and skip the
            // re-authorization below.
            var handler = context.RequestServices.GetRequiredService<IEnumerable<ITokenGrantHandler>>()
                                 .FirstOrDefault(h => h.GrantType == grantType);
            if (handler is not null)
                return await handler.HandleGrantAsync(context, request).ConfigureAwait(false);
        }

        if (request.IsRefreshTokenGrantType() || request.IsAuthorizationCodeGrantType())
            return await ReSignInAsync(context, request).ConfigureAwait(false);

        return TokenGrants.InvalidGrant("The grant type is not supported by this server.");
    }

    private static async Task<IResult> ReSignInAsync(HttpContext context, OpenIddictRequest request)
    {
        // Validate the code/refresh token against the stored grant (checks it hasn't expired or
        // been revoked). Never reissue without revalidating.
        var result = await context.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme)
                                  .ConfigureAwait(false);

        // The account must still resolve from the validated principal. Otherwise the grant is
        // refused before any claims are rewritten.
        var signedIn = context.ResolveMultiMethodPrincipal(result.Principal, out _);
        if (signedIn is null)
            return TokenGrants.InvalidGrant("The account is no longer signed in on this server.");
        var principal = result.Principal
                        .MustNotBeNull("result.Principal");

        // Refresh (not the initial code exchange): the account method must still be usable,
        // otherwise the refresh fails.
        if (request.IsRefreshTokenGrantType())
        {
            var user = signedIn.User;
            // This assumes the resolved account still has the bound method it signed in with.
            var method = MultiMethodUserLookup.FindBoundMethod(user, signedIn.MethodType, signedIn.ExternalKey)
                .MustNotBeNull("MultiMethodUserLookup\r\n                .FindBoundMethod(signedIn.User, signedIn.MethodType, signedIn.ExternalKey)");
            // Only a refresh rechecks account status; the initial code exchange skips this check.
            var usable = await context.RequestServices.GetRequiredService<AccountStatusRecheckService>()
                                 .IsUsableAsync(user, method, context.RequestAborted).ConfigureAwait(false);
            if (!usable)
            {
                return TokenGrants.InvalidGrant("A fresh directory sign-in is required.");
            }
        }

        // Claims are rebuilt from the current user record, so a refreshed token carries the latest
        // profile rather than the values from when it was first issued.
        TokenGrants.SetProfileClaims(principal, signedIn.User,
            signedIn.MethodType, signedIn.ExternalKey);
        return Results.SignIn(principal, authenticationScheme: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
    }
}
