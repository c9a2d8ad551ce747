/*
 * Builds the OpenIddict permission list for a client from a fixed set of endpoint, grant type,
 * response type and scope permissions, plus one grant-type permission for each supplied token
 * grant descriptor.
 */
using OpenIddict.Abstractions;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public static class MultiMethodClientPermissions
{
    public static IReadOnlyList<string> Create(IEnumerable<TokenGrantDescriptor> grants)
    {
        var permissions = new List<string>
        {
            Permissions.Endpoints.Authorization,
            Permissions.Endpoints.Token,
            Permissions.Endpoints.Revocation,
            Permissions.GrantTypes.AuthorizationCode,
            Permissions.GrantTypes.RefreshToken,
            Permissions.ResponseTypes.Code,
            Permissions.Scopes.Profile,
            Permissions.Prefixes.Scope + "cyvetor.api",
            Permissions.Prefixes.Scope + "mcp:tools"
        };
        // Each descriptor adds the grant-type prefix plus its GrantType, and duplicates are kept,
        // so two descriptors with the same GrantType give two entries.
        permissions.AddRange(grants.Select(g => Permissions.Prefixes.GrantType + g.GrantType));
        return permissions.AsReadOnly();
    }
}
