/*
 * Checks each refresh token being validated against its stored record and treats two states as a
 * replay: redeemed with a replacement that is no longer valid, or revoked after being superseded.
 * On a replay it revokes the tokens of the authorization when one is known, logs the count and
 * rejects the token.
 */
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using OpenIddict.Server;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Revokes an authorization when a refresh token that has been superseded is used again.
/// </summary>
public class RefreshTokenReuseValidator(OpenIddictTokenManager<AuthToken> tokenManager, ILogger<RefreshTokenReuseValidator> logger) : IOpenIddictServerHandler<OpenIddictServerEvents.ValidateTokenContext>
{
    public async ValueTask HandleAsync(OpenIddictServerEvents.ValidateTokenContext context)
    {
        if (context.Principal?.HasTokenType("urn:ietf:params:oauth:token-type:refresh_token") != true || string.IsNullOrEmpty(context.TokenId))
        {
            return;
        }

        var token = await tokenManager.FindByIdAsync(context.TokenId).ConfigureAwait(false);

        if (token is null)
        {
            return;
        }

        // A redeemed token whose replacement is still valid has only been rolled over, so it is
        // not a replay. If the replacement is itself redeemed or cannot be found, the token counts
        // as a replay.
        var isReuse =
            (token.Status is OpenIddictConstants.Statuses.Redeemed && token.ReplacementId is not null && !await HasUnusedReplacementAsync(token).ConfigureAwait(false)) ||
            (token.Status is OpenIddictConstants.Statuses.Revoked && token.Superseded == true);

        if (!isReuse)
        {
            return;
        }

        if (!string.IsNullOrEmpty(context.AuthorizationId))
        {
            var revokedCount = await tokenManager.RevokeByAuthorizationIdAsync(context.AuthorizationId).ConfigureAwait(false);

            logger.LogWarning("Refresh token {TokenId} was replayed: {Count} tokens of authorization {AuthorizationId} were revoked.", token.Id, revokedCount, context.AuthorizationId);
        }

        // The token is rejected even without an authorization identifier, in which case nothing is
        // revoked.
        context.Reject(OpenIddictConstants.Errors.InvalidToken, "The refresh token was replaced by a later renewal.");
    }

    async Task<bool> HasUnusedReplacementAsync(AuthToken token)
    {
        if (token.ReplacementId is null)
        {
            return false;
        }

        var replacementToken = await tokenManager.FindByIdAsync(token.ReplacementId).ConfigureAwait(false);

        return replacementToken?.Status == OpenIddictConstants.Statuses.Valid;
    }
}
