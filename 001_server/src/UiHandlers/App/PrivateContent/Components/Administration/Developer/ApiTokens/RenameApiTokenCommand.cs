/*
 * Handles renaming an API token. After the authentication-type check, it passes the token Id and
 * the new name to ApiTokenService.RenameAsync and returns Unit, since nothing is sent back.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Developer.ApiTokens;

public class RenameApiTokenRequestHandler : IRequestHandler<RenameApiTokenRequest, Unit>
{
    private readonly IEffectiveAuthenticationTypeReader _authenticationType;
    private readonly ApiTokenService _apiTokenService;

    public RenameApiTokenRequestHandler(
        IEffectiveAuthenticationTypeReader authenticationType,
        ApiTokenService apiTokenService)
    {
        _authenticationType = authenticationType;
        _apiTokenService = apiTokenService;
    }

    public async Task<Unit> Handle(RenameApiTokenRequest request, CancellationToken cancellationToken)
    {
        _authenticationType.AssertMultiMethod(nameof(RenameApiTokenRequest));

        // A null name from the client becomes an empty string, so RenameAsync never receives null
        // from this handler.
        await _apiTokenService.RenameAsync(request.TokenId, request.TokenName ?? "", cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }
}
