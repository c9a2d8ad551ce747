using System.Security.Claims;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;

/// <summary>
/// Reads the identity of a Microsoft Entra ID account from the claims of a validated Entra token (claim names as
/// Microsoft issues them): the object ID is the account's key, the preferred user name its user name.
/// </summary>
internal static class EntraIdentityHelper
{
    /// <returns>The identity; null, with a warning, for a token that names no account.</returns>
    public static AuthMethodIdentity? CreateIdentity(ClaimsPrincipal? principal, ILogger logger)
    {
        var objectId = principal?.FindFirst("oid")?.Value;
        var username = principal?.FindFirst("preferred_username")?.Value ?? principal?.FindFirst("upn")?.Value;
        if (string.IsNullOrWhiteSpace(objectId) || string.IsNullOrWhiteSpace(username))
        {
            logger.LogWarning("The Entra token has no object ID or user name; the sign-in is refused.");
            return null;
        }

        return new AuthMethodIdentity("entra", objectId, username, principal.FindFirst("email")?.Value,
            principal.FindFirst("name")?.Value, null);
    }
}
