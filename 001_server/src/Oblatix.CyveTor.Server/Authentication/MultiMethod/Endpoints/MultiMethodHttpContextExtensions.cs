using System.Security.Claims;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;

/// <summary>
/// Mode guard and principal resolution for the multi-method endpoint set. The set serves
/// only while the server's effective AuthenticationType is MultiMethod.
/// </summary>
public static class MultiMethodHttpContextExtensions
{
    /// <summary>
    /// True while the server's effective AuthenticationType is MultiMethod, the guard every
    /// handler of the endpoint set opens with.
    /// </summary>
    public static bool IsMultiMethod(this HttpContext context) =>
        context.RequestServices.GetRequiredService<IEffectiveAuthenticationTypeReader>().Value ==
        "MultiMethod";

    /// <summary>
    /// Resolves the sign-in principal under the multi-method rules. The principal must carry
    /// a multi-method identity whose method is offered right now and must name a non-deleted,
    /// active account in the user cache whose public UserKey still matches the sub claim.
    /// On failure, refusal tells the caller why and no principal is returned.
    /// </summary>
    public static ResolvedMultiMethodPrincipal? ResolveMultiMethodPrincipal(
        this HttpContext context, ClaimsPrincipal principal, out MultiMethodPrincipalRefusal refusal)
    {
        // This is the default refusal, so every early return below reports NoUsableSession unless
        // a later step sets another one.
        refusal = MultiMethodPrincipalRefusal.NoUsableSession;
        var identity = principal.GetMultiMethodIdentity();
        if (identity is null)
        {
            return null;
        }
        // The snapshot is read on each request, so turning a method off also rejects existing
        // sessions bound to it.
        var settings = context.RequestServices.GetRequiredService<GlobalAppSettings>().GetSnapshot();
        if (!context.RequestServices.GetRequiredService<AuthMethodRegistry>()
                .IsOffered(identity.MethodType, settings))
        {
            return null;
        }
        // Lookup is by method and external key, not by sub. The sub check below rejects the
        // session when that key now resolves to a different account.
        var user = context.RequestServices.GetRequiredService<UserCache>()
            .GetMultiMethodUser(identity.MethodType, identity.ExternalKey);
        // A deleted account counts as having no session, not as inactive.
        if (user is null || user.Deleted)
        {
            return null;
        }
        if (user.UserKey != principal.GetClaim(OpenIddictConstants.Claims.Subject))
        {
            return null;
        }
        // Status is checked last, so AccountNotActive is reported only for an account that
        // otherwise matches the principal.
        if (user.ActiveStatus != UserActiveStatus.Active)
        {
            refusal = MultiMethodPrincipalRefusal.AccountNotActive;
            return null;
        }
        refusal = MultiMethodPrincipalRefusal.None;
        return new ResolvedMultiMethodPrincipal(user, identity.MethodType, identity.ExternalKey);
    }
}

/// <summary>
/// The identity a multi-method sign-in principal resolved onto.
/// </summary>
/// <param name="User">The signed-in account.</param>
/// <param name="MethodType">The method the session is bound to.</param>
/// <param name="ExternalKey">The external account key the session is bound to.</param>
public record ResolvedMultiMethodPrincipal(
    ServerUser User, string MethodType, string ExternalKey);
