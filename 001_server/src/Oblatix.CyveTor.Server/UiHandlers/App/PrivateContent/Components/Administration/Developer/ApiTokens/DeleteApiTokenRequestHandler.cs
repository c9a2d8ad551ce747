/*
 * Handles an administration UI request that removes an API token by its id after checking the
 * effective authentication mode. It returns Unit because the caller gets no data back.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Developer.ApiTokens;

[UiRequest(UiRequestAccess.Administration)]
public record DeleteApiTokenRequest(string TokenId) : IRequest<Unit>;

public class DeleteApiTokenRequestHandler : IRequestHandler<DeleteApiTokenRequest, Unit>
{
    private readonly IEffectiveAuthenticationTypeReader _authenticationType;
    private readonly ApiTokenService _apiTokenService;

    public DeleteApiTokenRequestHandler(IEffectiveAuthenticationTypeReader authenticationType, ApiTokenService apiTokenService)
    {
        _authenticationType = authenticationType;
        _apiTokenService = apiTokenService;
    }

    public async Task<Unit> Handle(DeleteApiTokenRequest request, CancellationToken cancellationToken)
    {
        // The check runs before DeleteAsync, so it comes ahead of any change to stored tokens.
        _authenticationType.AssertMultiMethod(nameof(DeleteApiTokenRequest));

        await _apiTokenService.DeleteAsync(request.TokenId, cancellationToken).ConfigureAwait(false);
        // Unit.Value is returned only after the deletion task completes, so an exception from the
        // service reaches the caller.
        return Unit.Value;
    }
}
