/*
 * Extracts the auth_method and auth_key claims from a principal into a MultiMethodIdentityClaims
 * value.
 */
using OpenIddict.Abstractions;
using System.Security.Claims;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod {
    public static class ClaimsPrincipalExtensions {
        public static MultiMethodIdentityClaims GetMultiMethodIdentity(this ClaimsPrincipal principal) {
            var method = principal?.GetClaim("auth_method");
            var key = principal?.GetClaim("auth_key");
            // A null principal or a missing claim yields null, never a partial identity.
            return method != null && key != null ? new MultiMethodIdentityClaims(method, key) : null;
        }
    }
}
