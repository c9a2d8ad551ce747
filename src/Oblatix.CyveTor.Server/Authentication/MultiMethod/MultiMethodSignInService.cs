using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Oblatix.CyveTor.Shared.Users;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Signs the browser of the current request in with an identity its sign-in method has verified: resolves (or
/// creates) the user, records the sign-in, and issues the multi-method session cookie bound to the method and its
/// security stamp (see <see cref="MultiMethodCookieAuthenticationEvents"/>). A deleted or disabled user, or an identity
/// that resolves to no user, is refused with null.
/// </summary>
public class MultiMethodSignInService(
    IMultiMethodSignInUserResolver userResolver,
    IMultiMethodSignInRecorder signInRecorder,
    IHttpContextAccessor httpContextAccessor,
    ILogger<MultiMethodSignInService> logger) : IMultiMethodSignInService
{
    public async Task<ServerUser?> SignInAsync(AuthMethodIdentity identity, CancellationToken cancellationToken = default)
    {
        var httpContext = httpContextAccessor.HttpContext
                          ?? throw new InvalidOperationException("A browser can only be signed in while handling its request.");

        var resolvedUser = await userResolver.ResolveOrCreateAsync(identity, cancellationToken).ConfigureAwait(false);
        if (resolvedUser is null || resolvedUser.Deleted || resolvedUser.ActiveStatus == UserActiveStatus.Disabled)
        {
            logger.LogWarning("The {MethodType} sign-in of '{ExternalKey}' resolved to no usable user ({UserId}); it is refused.",
                identity.MethodType, identity.ExternalKey, resolvedUser?.UserId);
            return null;
        }

        var user = await signInRecorder
            .RecordSuccessfulSignInAsync(resolvedUser.UserId, identity.MethodType, identity.ExternalKey, cancellationToken)
            .ConfigureAwait(false);
        var method = user is null ? null : MultiMethodUserLookup.FindBoundMethod(user, identity.MethodType, identity.ExternalKey);
        if (method is null)
        {
            logger.LogWarning("User {UserId} is no longer bound to the {MethodType} account '{ExternalKey}'; the sign-in is refused.",
                resolvedUser.UserId, identity.MethodType, identity.ExternalKey);
            return null;
        }

        var claims = new ClaimsIdentity(MultiMethodAuthenticationSchemes.Cookies,
            OpenIddictConstants.Claims.Name, OpenIddictConstants.Claims.Role);
        claims.SetClaim(OpenIddictConstants.Claims.Subject, user.UserKey);
        claims.SetClaim(OpenIddictConstants.Claims.Name, user.DisplayName);
        claims.SetClaim(AuthClaims.AuthMethod, method.MethodType);
        claims.SetClaim(AuthClaims.AuthKey, method.ExternalKey);
        claims.SetClaim(AuthClaims.SecurityStamp, method.SecurityStamp);

        // Persistent, so that the session outlives the browser for the cookie's sliding lifetime.
        await httpContext.SignInAsync(MultiMethodAuthenticationSchemes.Cookies, new ClaimsPrincipal(claims),
            new AuthenticationProperties { IsPersistent = true }).ConfigureAwait(false);
        return user;
    }
}
