/*
 * Handles OpenIddict revocation requests by following one replacement link. The revoked token's
 * stored record is looked up by id, and if it names a replacement that still exists, that
 * replacement is revoked too.
 */
using System.Threading.Tasks;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using OpenIddict.Server;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// Revoking a replaced token revokes its replacement too, so signing out with it revokes
/// the genuine successor as well.
public class RefreshTokenReplacementRevoker : IOpenIddictServerHandler<OpenIddictServerEvents.HandleRevocationRequestContext>
{
    private readonly OpenIddictTokenManager<AuthToken> _tokenManager;

    public RefreshTokenReplacementRevoker(OpenIddictTokenManager<AuthToken> tokenManager)
    {
        _tokenManager = tokenManager;
    }

    public async ValueTask HandleAsync(OpenIddictServerEvents.HandleRevocationRequestContext context)
    {
        // A principal without a token id, or with an empty one, is ignored.
        if (context.GenericTokenPrincipal?.GetTokenId() is not { Length: > 0 } tokenId)
            return;
        var token = await _tokenManager.FindByIdAsync(tokenId).ConfigureAwait(false);
        if (token?.ReplacementId == null)
            return;
        // Only this one link is followed; the replacement's own ReplacementId is not read.
        var replacement = await _tokenManager.FindByIdAsync(token.ReplacementId).ConfigureAwait(false);
        if (replacement != null)
            await _tokenManager.TryRevokeAsync(replacement).ConfigureAwait(false);
    }
}
