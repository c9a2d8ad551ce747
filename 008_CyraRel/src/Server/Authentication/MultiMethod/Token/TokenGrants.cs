/*
 * Builds the results that the token-grant endpoints return to OpenIddict. SignIn assembles a
 * claims identity for the user with subject, external key and method claims, and picks scopes from
 * the request. It routes the claims to token destinations, adds profile claims through
 * SetProfileClaims, and returns a sign-in result for the OpenIddict server scheme. The error
 * helpers all go through Reject, which returns a forbid result carrying the OAuth error code and
 * description.
 */
using System.Security.Claims;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using OpenIddict.Abstractions;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>Describes a token grant.</summary>
public record TokenGrantDescriptor(string GrantType);

/// <summary>Builds the token response and OAuth error results shared by every token grant.</summary>
public static class TokenGrants
{
    /// <summary>
    /// These are the claims whose destinations SetProfileClaims overrides, so with the profile
    /// scope they also reach the identity token.
    /// </summary>
    static readonly string[] _profileClaimTypes = [Claims.Name, Claims.PreferredUsername, "auth_method"];

    /// <summary>Creates a token for the signed-in user and sign-in method.</summary>
    public static IResult SignIn(ServerUser user, string? externalKey, string methodType, OpenIddictRequest request, bool allowRefreshToken = false)
    {
        // Claims.Name and Claims.Role are set as the identity's name and role claim types.
        var identity = new ClaimsIdentity("OpenIddict.Server.AspNetCore", Claims.Name, Claims.Role);
        identity.SetClaim(Claims.Subject, user.UserKey);
        identity.SetClaim("auth_key", externalKey);
        identity.SetClaim("auth_method", methodType);

        // cyvetor.api is always granted, and the other scopes only when requested. offline_access
        // also needs allowRefreshToken, so a refresh token is issued only for callers that opt in.
        var scopes = new List<string>(1) { "cyvetor.api" };
        if (request.HasScope("mcp:tools"))
            scopes.Add("mcp:tools");

        if (allowRefreshToken && request.HasScope(OpenIddictConstants.Scopes.OfflineAccess))
            scopes.Add(OpenIddictConstants.Scopes.OfflineAccess);
        if (request.HasScope(OpenIddictConstants.Scopes.OpenId))
            scopes.Add(OpenIddictConstants.Scopes.OpenId);
        if (request.HasScope(OpenIddictConstants.Scopes.Profile))
            scopes.Add(OpenIddictConstants.Scopes.Profile);
        identity.SetScopes(scopes);
        // The subject goes to both the access and the identity token; every other claim goes to
        // the access token only, until SetProfileClaims changes the profile claims.
        identity.SetDestinations(static claim => claim.Type == Claims.Subject
            ? [OpenIddictConstants.Destinations.AccessToken, OpenIddictConstants.Destinations.IdentityToken]
            : [OpenIddictConstants.Destinations.AccessToken]);

        var principal = new ClaimsPrincipal(identity);
        // This must run after SetScopes, because SetProfileClaims reads the granted scopes from
        // the principal.
        SetProfileClaims(principal, user, methodType, externalKey);

        return Results.SignIn(principal, null, "OpenIddict.Server.AspNetCore");
    }

    /// <summary>
    /// Sets the name claim, which is left out when the name is blank, and the preferred username
    /// from the method bound for this method type and external key. The user must have such a bound
    /// method.
    /// </summary>
    internal static void SetProfileClaims(ClaimsPrincipal principal, ServerUser user, string methodType, string? externalKey)
    {
        principal.SetClaim(Claims.Name, string.IsNullOrWhiteSpace(user.Name) ? null : user.Name);

        var method = MultiMethodUserLookup.FindBoundMethod(user, methodType, externalKey).MustNotBeNull();
        principal.SetClaim(Claims.PreferredUsername, method.Username);

        // For example, a request with openid and profile sends name, preferred_username and
        // auth_method to both tokens; without profile they stay in the access token.
        var destinations = principal.HasScope(OpenIddictConstants.Scopes.Profile)
            ? new[] { OpenIddictConstants.Destinations.AccessToken, OpenIddictConstants.Destinations.IdentityToken }
            : new[] { OpenIddictConstants.Destinations.AccessToken };

        foreach (var claimType in _profileClaimTypes)
        {
            var claim = principal.FindFirst(claimType);
            // Claims that are not set, such as a blank name, are skipped.
            if (claim == null)
                continue;
            claim.SetDestinations(destinations);
        }
    }

    /// <summary>Creates the response for an invalid-grant error.</summary>
    public static IResult InvalidGrant(string description)
    {
        return Reject(OpenIddictConstants.Errors.InvalidGrant, description);
    }

    /// <summary>Creates the response for an invalid-request error.</summary>
    public static IResult InvalidRequest(string description)
    {
        return Reject(OpenIddictConstants.Errors.InvalidRequest, description);
    }

    /// <summary>Creates the response for a server-error error.</summary>
    public static IResult ServerError(string description)
    {
        return Reject(OpenIddictConstants.Errors.ServerError, description);
    }

    /// <summary>
    /// Puts the OAuth error code and description under OpenIddict's error property keys, and
    /// forbids on the OpenIddict server scheme so that OpenIddict writes the error response.
    /// </summary>
    static IResult Reject(string error, string description)
    {
        var properties = new AuthenticationProperties(new Dictionary<string, string?>
        {
            [".error"] = error,
            [".error_description"] = description
        });

        return Results.Forbid(properties, ["OpenIddict.Server.AspNetCore"]);
    }
}
