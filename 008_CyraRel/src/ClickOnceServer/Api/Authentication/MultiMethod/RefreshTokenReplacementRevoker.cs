/*
 * When a revocation request names a token, looks that token up by the identifier in its principal
 * and, if it records a replacement identifier, revokes that replacement too. Only one step is
 * followed, so a replacement's own replacement is not revoked here.
 */
using OpenIddict.Abstractions;
using OpenIddict.Core;
using OpenIddict.Server;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Propagates the revocation of a refresh token to the replacement it was rolled into.
/// </summary>
public class RefreshTokenReplacementRevoker(OpenIddictTokenManager<AuthToken> tokenManager) : IOpenIddictServerHandler<OpenIddictServerEvents.HandleRevocationRequestContext>
{
    public async ValueTask HandleAsync(OpenIddictServerEvents.HandleRevocationRequestContext context)
    {
        var tokenId = context.GenericTokenPrincipal?.GetTokenId();

        if (string.IsNullOrEmpty(tokenId))
        {
            return;
        }

        var token = await tokenManager.FindByIdAsync(tokenId).ConfigureAwait(false);

        // A token that is not found and a token that was never rolled over both end here.
        if (token?.ReplacementId is null)
        {
            return;
        }

        var replacementToken = await tokenManager.FindByIdAsync(token.ReplacementId).ConfigureAwait(false);

        if (replacementToken is not null)
        {
            await tokenManager.TryRevokeAsync(replacementToken).ConfigureAwait(false);
        }
    }
}
