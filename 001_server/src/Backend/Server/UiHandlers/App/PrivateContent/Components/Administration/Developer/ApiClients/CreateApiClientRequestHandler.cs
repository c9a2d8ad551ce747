/*
 * Handles the request that registers a new API client. It first confirms that multi-method
 * authentication is in effect. It then normalizes the name and redirect URIs and passes them, with
 * the mapped client type, to ApiClientService. The response wraps the stored client and its
 * secret.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Developer.ApiClients;

/// <summary>
/// Creates a new multi-method API client and returns its bare secret once.
/// </summary>
public class CreateApiClientRequestHandler : IRequestHandler<CreateApiClientRequest, CreateApiClientResponse>
{
    private readonly IEffectiveAuthenticationTypeReader _authenticationType;
    private readonly ApiClientService _apiClientService;

    public CreateApiClientRequestHandler(
        IEffectiveAuthenticationTypeReader authenticationType,
        ApiClientService apiClientService)
    {
        _authenticationType = authenticationType;
        _apiClientService = apiClientService;
    }

    public async Task<CreateApiClientResponse> Handle(CreateApiClientRequest request, CancellationToken cancellationToken)
    {
        _authenticationType.AssertMultiMethod(nameof(CreateApiClientRequest));

        string name = request.ClientName ?? "";
        // Null inputs are normalized before the service call. A null name becomes "", a null
        // redirect list becomes an empty array, and null entries inside the list become "", so
        // ["x", null] is sent as ["x", ""].
        string[] redirectUris = request.RedirectUris?.Select(uri => uri ?? "").ToArray() ?? Array.Empty<string>();

        CreatedApiClient created = await _apiClientService.CreateAsync(
            name, request.Type.ToApiClientType(), redirectUris, cancellationToken).ConfigureAwait(false);

        // The last-used time is passed as null, since the client has just been created.
        return new CreateApiClientResponse(
            ApiClientModel.Create(created.Client, null),
            created.Secret);
    }
}
