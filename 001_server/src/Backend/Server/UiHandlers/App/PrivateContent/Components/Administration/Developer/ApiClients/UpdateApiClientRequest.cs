/*
 * Updates an existing API client's name and redirect URIs. After the multi-method check, it
 * normalizes the inputs the same way client creation does. It then passes them, with the unchanged
 * client ID, to ApiClientService.UpdateAsync and returns Unit.
 */
using System;
using System.Linq;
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
/// Updates an API client name and registered redirect URIs by client ID.
/// </summary>
[UiRequest(UiRequestAccess.Administration)]
public record UpdateApiClientRequest(string ClientId, string ClientName, string[] RedirectUris) : IRequest<Unit>;

/// <summary>
/// Handler for <see cref="UpdateApiClientRequest"/>.
/// </summary>
public class UpdateApiClientRequestHandler : IRequestHandler<UpdateApiClientRequest, Unit>
{
    private readonly IEffectiveAuthenticationTypeReader _authenticationType;
    private readonly ApiClientService _apiClientService;

    public UpdateApiClientRequestHandler(
        IEffectiveAuthenticationTypeReader authenticationType,
        ApiClientService apiClientService)
    {
        _authenticationType = authenticationType;
        _apiClientService = apiClientService;
    }

    public async Task<Unit> Handle(UpdateApiClientRequest request, CancellationToken cancellationToken)
    {
        _authenticationType.AssertMultiMethod(nameof(UpdateApiClientRequest));

        // A null name is sent as "" and null URI entries become "". A request with RedirectUris
        // set to null reaches the service as an empty array, not as null.
        string name = request.ClientName ?? "";
        string[] redirectUris = request.RedirectUris?.Select(uri => uri ?? "").ToArray() ?? Array.Empty<string>();

        // The client type is not part of an update; only the ID, name and redirect URIs are passed
        // to the service.
        await _apiClientService.UpdateAsync(request.ClientId, name, redirectUris, cancellationToken).ConfigureAwait(false);

        return Unit.Value;
    }
}
