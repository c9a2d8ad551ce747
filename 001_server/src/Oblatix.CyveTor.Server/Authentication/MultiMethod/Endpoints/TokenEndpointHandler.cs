using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;

/// <summary>
/// Handles the OpenIddict <c>/connect/token</c> request: grant types with a registered
/// handler go to that handler, authorization-code and refresh-token grants sign the
/// resolved account in again.
/// </summary>
public static class TokenEndpointHandler
{
    public static async Task<IResult> HandleAsync(HttpContext context)
    {
        if (!context.IsMultiMethod())
        {
            return Results.NotFound();
        }
        var request = context.GetOpenIddictServerRequest()
                      ?? throw new InvalidOperationException("The OpenIddict request cannot be retrieved.");
        // Registered handlers are consulted first, so one registered for authorization_code or
        // refresh_token replaces the re-sign-in below.
        if (request.GrantType is not null)
        {
            var handler = context.RequestServices.GetRequiredService<IEnumerable<ITokenGrantHandler>>()
                .FirstOrDefault(h => h.GrantType == request.GrantType);
            if (handler is not null)
            {
                return await handler.HandleGrantAsync(context, request).ConfigureAwait(false);
            }
        }
        if (request.IsRefreshTokenGrantType() || request.IsAuthorizationCodeGrantType())
        {
            return await ReSignInAsync(context, request).ConfigureAwait(false);
        }
        return TokenGrants.InvalidGrant("The grant type is not supported by this server.");
    }

    private static async Task<IResult> ReSignInAsync(HttpContext context, OpenIddictRequest request)
    {
        // Yields the principal stored in the validated authorization code or refresh token.
        var result = await context.AuthenticateAsync("OpenIddict.Server.AspNetCore")
            .ConfigureAwait(false);
        // The refusal reason is ignored because every refusal ends in the same invalid_grant.
        var signedIn = context.ResolveMultiMethodPrincipal(result.Principal!, out _);
        if (signedIn is null)
        {
            // The account is gone, no longer active, or its method is no longer offered;
            // the client has to sign in again.
            return TokenGrants.InvalidGrant("The account is no longer signed in on this server.");
        }
        var principal = result.Principal.MustNotBeNull();
        if (request.IsRefreshTokenGrantType())
        {
            // Refresh-token rotation also rechecks the account status with the directory.
            var method = MultiMethodUserLookup
                .FindBoundMethod(signedIn.User, signedIn.MethodType, signedIn.ExternalKey)
                .MustNotBeNull();
            // Only refresh grants call the directory. Authorization-code exchanges skip this
            // recheck.
            if (!await context.RequestServices.GetRequiredService<AccountStatusRecheckService>()
                    .IsUsableAsync(signedIn.User, method, context.RequestAborted).ConfigureAwait(false))
            {
                return TokenGrants.InvalidGrant("A fresh directory sign-in is required.");
            }
        }
        // Refresh the account's profile claims before the tokens are issued.
        TokenGrants.SetProfileClaims(principal, signedIn.User, signedIn.MethodType, signedIn.ExternalKey);
        // Signing in with the OpenIddict scheme makes OpenIddict issue the token response from
        // this principal.
        return Results.SignIn(principal, authenticationScheme: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
    }
}
