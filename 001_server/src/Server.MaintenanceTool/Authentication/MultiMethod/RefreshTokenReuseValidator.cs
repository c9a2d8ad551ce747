using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using OpenIddict.Server;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// Turns a replaced refresh token being used again into revoking the whole authorization.
/// A redeemed token whose replacement is still unused is a retry of a client whose token
/// request's answer was lost, and is not treated as a replay here.
public class RefreshTokenReuseValidator : IOpenIddictServerHandler<OpenIddictServerEvents.ValidateTokenContext>
{
    private readonly ILogger<RefreshTokenReuseValidator> _logger;
    private readonly OpenIddictTokenManager<AuthToken> _tokenManager;

    public RefreshTokenReuseValidator(OpenIddictTokenManager<AuthToken> tokenManager, ILogger<RefreshTokenReuseValidator> logger)
    {
        _tokenManager = tokenManager;
        _logger = logger;
    }

    public async ValueTask HandleAsync(OpenIddictServerEvents.ValidateTokenContext context)
    {
        // Only refresh tokens with a stored id are checked. Any other token goes on to the normal
        // validation.
        if (context.Principal?.HasTokenType("urn:ietf:params:oauth:token-type:refresh_token") != true || string.IsNullOrEmpty(context.TokenId))
            return;
        var token = await _tokenManager.FindByIdAsync(context.TokenId).ConfigureAwait(false);
        if (token == null)
            return;
        // Example: A was redeemed for B. While B is still valid, A is a retry and is allowed; once
        // B is redeemed or revoked, A is a replay. A revoked token counts only if it was
        // superseded.
        bool replaced = token.Status switch
                        {
                            OpenIddictConstants.Statuses.Redeemed => token.ReplacementId != null && !await HasUnusedReplacementAsync(token).ConfigureAwait(false),
                            OpenIddictConstants.Statuses.Revoked => token.Superseded == true,
                            _ => false,
                        };
        if (!replaced)
            return;
        // Without an authorization id, only this request is rejected and no token is revoked.
        if (!string.IsNullOrEmpty(context.AuthorizationId))
        {
            long revoked = await _tokenManager.RevokeByAuthorizationIdAsync(context.AuthorizationId).ConfigureAwait(false);
            _logger.LogWarning(
                "Refresh token {TokenId} was replayed: {Count} tokens of authorization {AuthorizationId} were revoked.",
                token.Id, revoked, context.AuthorizationId);
        }
        context.Reject(OpenIddictConstants.Errors.InvalidToken, "The refresh token was replaced by a later renewal.");
    }

    /// A replayed token whose replacement remains usable is a retry of a client whose answer
    /// was lost, and it keeps that immunity for as long as the replacement is still valid.
    private async Task<bool> HasUnusedReplacementAsync(AuthToken token)
    {
        // A replacement that can no longer be found counts as used.
        return token.ReplacementId != null &&
               (await _tokenManager.FindByIdAsync(token.ReplacementId).ConfigureAwait(false))?.Status == OpenIddictConstants.Statuses.Valid;
    }
}
