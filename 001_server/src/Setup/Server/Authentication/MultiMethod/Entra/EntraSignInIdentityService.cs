using System.Linq;
using System.Security.Claims;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;

/// <summary>
/// Turns a validated Entra token into the identity the multi-method sign-in pipeline resolves against the bound
/// account. When the account behind the token is already bound locally, the stored Entra binding wins over the
/// token.
/// </summary>
public class EntraSignInIdentityService
{
    private readonly UserCache _userCache;
    private readonly ILogger<EntraSignInIdentityService> _logger;

    public EntraSignInIdentityService(UserCache userCache, ILogger<EntraSignInIdentityService> logger)
    {
        _userCache = userCache;
        _logger = logger;
    }

    /// <summary>
    /// Returns null when no identity can be formed; a null principal is passed on to the
    /// token-based helper.
    /// </summary>
    public AuthMethodIdentity? CreateIdentity(ClaimsPrincipal? validatedPrincipal)
    {
        // A missing or blank "oid" claim skips the cache lookup and falls through to the
        // token-based identity.
        var objectId = validatedPrincipal?.FindFirst("oid")?.Value;
        var knownUser = string.IsNullOrWhiteSpace(objectId)
            ? null
            : _userCache.GetMultiMethodUser("entra", objectId);
        if (knownUser is not null)
        {
            // Single throws unless the cached user carries exactly one Entra binding for this
            // object id, so a missing or duplicate binding fails loudly.
            var method = knownUser.AuthMethods.MustNotBeNull()
                .Single(m => m.MethodType == "entra"
                             && m.ExternalKey == objectId);
            return AuthMethodIdentityHelper.FromBoundMethod(method, canSupplyProfile: true);
        }

        return EntraIdentityHelper.CreateIdentity(validatedPrincipal, _logger);
    }
}
