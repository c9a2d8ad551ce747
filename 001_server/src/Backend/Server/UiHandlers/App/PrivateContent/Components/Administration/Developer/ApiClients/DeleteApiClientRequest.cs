/*
 * Deletes an API client by ID in response to an administration UI request. The handler checks that
 * multi-method authentication is active, then passes the client ID unchanged to
 * ApiClientService.DeleteAsync and returns Unit.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Developer.ApiClients;

/// <summary>
/// Deletes a multi-method API client by its client ID.
/// </summary>
[UiRequest(UiRequestAccess.Administration)]
public record DeleteApiClientRequest(string ClientId) : IRequest<Unit>;

/// <summary>
/// Handler for <see cref="DeleteApiClientRequest"/>.
/// </summary>
public class DeleteApiClientRequestHandler : IRequestHandler<DeleteApiClientRequest, Unit>
{
    private readonly IEffectiveAuthenticationTypeReader _authenticationType;
    private readonly ApiClientService _apiClientService;

    public DeleteApiClientRequestHandler(
        IEffectiveAuthenticationTypeReader authenticationType,
        ApiClientService apiClientService)
    {
        _authenticationType = authenticationType;
        _apiClientService = apiClientService;
    }

    public async Task<Unit> Handle(DeleteApiClientRequest request, CancellationToken cancellationToken)
    {
        // The authentication-mode check runs before DeleteAsync. Keep this order so the check
        // comes before any change to stored clients.
        _authenticationType.AssertMultiMethod(nameof(DeleteApiClientRequest));

        // ClientId is passed on as received. Unlike the create and update handlers, this handler
        // does no null or empty normalization.
        await _apiClientService.DeleteAsync(request.ClientId, cancellationToken).ConfigureAwait(false);

        return Unit.Value;
    }
}
