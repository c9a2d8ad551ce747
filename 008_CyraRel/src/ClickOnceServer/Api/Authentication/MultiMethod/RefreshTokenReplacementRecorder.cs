using Oblatix.CyveTor.Shared;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using OpenIddict.Server;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// On a refresh, remembers which token replaced the presented one in place, so that the
/// invalidation can start at the presented token and reach past replacements lost on the way.
/// </summary>
public class RefreshTokenReplacementRecorder(OpenIddictTokenManager<AuthToken> tokenManager) : IOpenIddictServerHandler<OpenIddictServerEvents.ProcessSignInContext>
{
    public async ValueTask HandleAsync(OpenIddictServerEvents.ProcessSignInContext context)
    {
        // Only refresh grants at the token endpoint are recorded. Other sign-ins pass through
        // untouched.
        if (context.EndpointType != OpenIddictServerEndpointType.Token || !context.Request.IsRefreshTokenGrantType())
        {
            return;
        }

        var transaction = context.Transaction;
        // The authentication context of the same request is read from the transaction under its
        // type's full name. Its absence is an error, not a skip.
        var authenticateContext = transaction.GetProperty<OpenIddictServerEvents.ProcessAuthenticationContext>(typeof(OpenIddictServerEvents.ProcessAuthenticationContext).FullName.MustNotBeNull());

        if (authenticateContext is null)
        {
            throw new InvalidOperationException("The authentication context cannot be retrieved.");
        }

        var presentedId = authenticateContext.RefreshTokenPrincipal?.GetTokenId();
        var replacementId = context.RefreshTokenPrincipal?.GetTokenId();

        // Without both token ids there is no link to record.
        if (presentedId is null || replacementId is null)
        {
            return;
        }

        var presentedToken = await tokenManager.FindByIdAsync(presentedId).ConfigureAwait(false);

        if (presentedToken is null)
        {
            return;
        }

        // The previous replacement is captured before it is overwritten, because afterwards
        // nothing points to it.
        var lostId = presentedToken.ReplacementId;

        presentedToken.ReplacementId = replacementId;
        await tokenManager.UpdateAsync(presentedToken).ConfigureAwait(false);

        if (lostId is not null)
        {
            // The earlier replacement can no longer be reached from the presented token,
            // so it is revoked and marked as superseded.
            await SupersedeAsync(lostId).ConfigureAwait(false);
        }
    }

    async Task SupersedeAsync(string tokenId)
    {
        var token = await tokenManager.FindByIdAsync(tokenId).ConfigureAwait(false);

        if (token is null)
        {
            return;
        }

        // The Superseded flag is what makes a later use of this token count as reuse in
        // RefreshTokenReuseValidator.
        token.Status = OpenIddictConstants.Statuses.Revoked;
        token.Superseded = true;
        await tokenManager.UpdateAsync(token).ConfigureAwait(false);
    }
}
