/*
 * Builds OpenIddict sign-in and error results for the token endpoint. SignIn puts the user key
 * into the sub claim, adds the external key and method type, and grants a fixed API scope plus a
 * few requested scopes. It then calls SetProfileClaims to add the name and preferred username and
 * set where they go. Reject turns an OAuth error code and description into a Forbid result, which
 * OpenIddict writes as the error response.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using System;
using System.Security.Claims;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public static class TokenGrants
{
    public static IResult SignIn(ServerUser user, string externalKey, string methodType, OpenIddictRequest request, bool allowRefreshToken = false)
    {
        var identity = new ClaimsIdentity(
            OpenIddictServerAspNetCoreDefaults.AuthenticationScheme,
            OpenIddictConstants.Claims.Name,
            OpenIddictConstants.Claims.Role
        );
        identity.SetClaim("sub", user.UserKey);
        identity.SetClaim("auth_key", externalKey);
        identity.SetClaim("auth_method", methodType);
        // The cyvetor.api scope is always granted; other scopes are added only when requested, and
        // requested scopes not listed here are dropped. For example, a request for "openid
        // offline_access foo" with allowRefreshToken false grants cyvetor.api and openid.
        List<string> scopes = ["cyvetor.api"];
        if (request.HasScope("mcp:tools"))
            scopes.Add("mcp:tools");
        // offline_access needs both the caller's permission and the request; OpenIddict issues no
        // refresh token unless this scope is granted.
        if (allowRefreshToken && request.HasScope(OpenIddictConstants.Scopes.OfflineAccess))
            scopes.Add(OpenIddictConstants.Scopes.OfflineAccess);
        if (request.HasScope(OpenIddictConstants.Scopes.OpenId))
            scopes.Add(OpenIddictConstants.Scopes.OpenId);
        if (request.HasScope(OpenIddictConstants.Scopes.Profile))
            scopes.Add(OpenIddictConstants.Scopes.Profile);
        identity.SetScopes(scopes);
        // Only sub also goes to the identity token. The profile claims added by SetProfileClaims
        // below get their own destinations.
        identity.SetDestinations(claim => claim.Type is "sub"
                                              ? ["access_token", "id_token"]
                                              : ["access_token"]);
        var principal = new ClaimsPrincipal(identity);
        SetProfileClaims(principal, user, methodType, externalKey);
        return Results.SignIn(principal, authenticationScheme: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
    }

    /// <summary>
    /// auth_method is listed so that the profile scope also widens its destinations, though SignIn
    /// sets its value.
    /// </summary>
    private static readonly string[] _profileClaimTypes = [OpenIddictConstants.Claims.Name, OpenIddictConstants.Claims.PreferredUsername, "auth_method"];

    /// Profile claims reflect the principal's currently bound account, so they are replaced at
    /// every authentication: a login by a method bound to a different account cannot keep the
    /// previous user's name. Only the profile claims and their destinations are changed; the
    /// method used must be bound to the user.
    internal static void SetProfileClaims(ClaimsPrincipal principal, ServerUser user, string methodType, string externalKey)
    {
        // A blank or whitespace name is passed as null, so no name claim is kept.
        principal.SetClaim(OpenIddictConstants.Claims.Name, string.IsNullOrWhiteSpace(user.Name) ? null : user.Name);
        var method = MultiMethodUserLookup.FindBoundMethod(user, methodType, externalKey).MustNotBeNull();
        principal.SetClaim(OpenIddictConstants.Claims.PreferredUsername, method.Username);
        // The profile scope adds the identity token as a destination; without it, these claims
        // reach only the access token.
        var profileClaimDestinations = principal.HasScope(OpenIddictConstants.Scopes.Profile)
                                           ? new[] { OpenIddictConstants.Destinations.AccessToken, OpenIddictConstants.Destinations.IdentityToken }
                                           : new[] { OpenIddictConstants.Destinations.AccessToken };
        foreach (var claimType in _profileClaimTypes)
        {
            var claim = principal.FindFirst(claimType);
            // A claim type can be absent, such as name for a user whose name is blank.
            if (claim == null)
                continue;
            claim.SetDestinations(profileClaimDestinations);
        }
    }

    public static IResult InvalidGrant(string description)
    {
        return Reject(OpenIddictConstants.Errors.InvalidGrant, description);
    }

    public static IResult InvalidRequest(string description)
    {
        return Reject(OpenIddictConstants.Errors.InvalidRequest, description);
    }

    public static IResult ServerError(string description)
    {
        return Reject(OpenIddictConstants.Errors.ServerError, description);
    }

    /// <summary>
    /// The error and error_description properties are what OpenIddict reads to build the OAuth
    /// error response under its scheme.
    /// </summary>
    private static IResult Reject(string error, string description)
    {
        return Results.Forbid(
            new AuthenticationProperties(new Dictionary<string, string?>
            {
                [OpenIddictServerAspNetCoreConstants.Properties.Error] = error,
                [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = description
            }),
            [OpenIddictServerAspNetCoreDefaults.AuthenticationScheme]);
    }
}
