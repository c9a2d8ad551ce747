using System;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using OpenIddict.Server;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// Records the refresh token replacing the redeemed one, so a replayed token can be
/// recognized as one the client legitimately lost and superseded.
public class RefreshTokenReplacementRecorder : IOpenIddictServerHandler<OpenIddictServerEvents.ProcessSignInContext>
{
    private readonly OpenIddictTokenManager<AuthToken> _tokenManager;

    public RefreshTokenReplacementRecorder(OpenIddictTokenManager<AuthToken> tokenManager)
    {
        _tokenManager = tokenManager;
    }

    public async ValueTask HandleAsync(OpenIddictServerEvents.ProcessSignInContext context)
    {
        // Only a refresh token redeemed at the token endpoint has an earlier token to link to its
        // successor.
        if (context.EndpointType != OpenIddictServerEndpointType.Token || !context.Request.IsRefreshTokenGrantType())
            return;
        // The redeemed token's principal is in the authentication context kept on the transaction;
        // this context holds only the newly issued token.
        var authContext = context.Transaction.GetProperty<OpenIddictServerEvents.ProcessAuthenticationContext>(
                              typeof(OpenIddictServerEvents.ProcessAuthenticationContext).FullName.MustNotBeNull()
                          ) ??
                          throw new InvalidOperationException("The authentication context cannot be retrieved.");
        var oldTokenId = authContext.RefreshTokenPrincipal?.GetTokenId();
        var replacementId = context.RefreshTokenPrincipal?.GetTokenId();
        // Without both ids, for example when no new refresh token was issued, nothing is linked.
        if (oldTokenId == null || replacementId == null)
            return;
        var token = await _tokenManager.FindByIdAsync(oldTokenId).ConfigureAwait(false);
        if (token == null)
            return;
        // A chain superseded by a replay can only lengthen while the client keeps retrying
        // after the answer was lost; those links are swept when the chain is.
        var lostId = token.ReplacementId;
        token.ReplacementId = replacementId;
        await _tokenManager.UpdateAsync(token).ConfigureAwait(false);
        // An earlier replacement came from a retry whose answer was lost. It is revoked and marked
        // superseded, so any later use of it counts as a replay.
        if (lostId != null)
            await SupersedeAsync(lostId).ConfigureAwait(false);
    }

    private async Task SupersedeAsync(string tokenId)
    {
        var token = await _tokenManager.FindByIdAsync(tokenId).ConfigureAwait(false);
        if (token == null)
            return;
        // Superseded tells this revocation apart from an ordinary one. Only superseded revoked
        // tokens are treated as replays.
        token.Status = OpenIddictConstants.Statuses.Revoked;
        token.Superseded = true;
        await _tokenManager.UpdateAsync(token).ConfigureAwait(false);
    }
}
