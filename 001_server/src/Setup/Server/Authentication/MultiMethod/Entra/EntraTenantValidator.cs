using System;
using System.Linq;
using System.Security.Claims;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;

/// <summary>
/// Checks that a validated Entra token was issued by the one tenant this server is configured for. An unconfigured
/// tenant and a token without exactly one well-formed tenant ID claim both refuse the sign-in.
/// </summary>
internal static class EntraTenantValidator
{
    public static bool IsValid(ClaimsPrincipal? principal, Guid? expectedTenantId, ILogger logger)
    {
        if (expectedTenantId is null)
        {
            logger.LogWarning("Entra is not configured with a tenant ID; the sign-in is refused.");
            return false;
        }

        // A null principal counts as zero claims. Two "tid" claims are refused even when they
        // agree, so an ambiguous token never passes.
        var tenantClaims = principal?.FindAll("tid").ToArray() ?? [];
        // The "D" format takes only the hyphenated form without braces; any other spelling of a
        // Guid is refused.
        if (tenantClaims.Length != 1 || !Guid.TryParseExact(tenantClaims[0].Value, "D", out var tenantId))
        {
            logger.LogWarning(
                "Entra token has {TenantClaimCount} tenant ID claims and does not contain a single valid tenant ID; the sign-in is refused.",
                tenantClaims.Length);
            return false;
        }

        // Compared as Guid? against the configured value, which is known to be non-null here.
        if (tenantId != expectedTenantId)
        {
            logger.LogWarning(
                "Entra token was issued by tenant {ActualTenantId}, but tenant {ExpectedTenantId} is configured; the sign-in is refused.",
                tenantId,
                expectedTenantId);
            return false;
        }

        return true;
    }
}
