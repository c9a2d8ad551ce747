/*
 * Issues a new secret for an existing API client. The handler confirms that multi-method
 * authentication is active and asks ApiClientService to regenerate the secret for the given client
 * ID. It returns the bare secret string in the response. The handler keeps no copy of the secret
 * and only passes on the value the service returns.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Developer.ApiClients;

/// <summary>
/// Regenerates the secret for a multi-method API client and returns the new bare secret.
/// </summary>
[UiRequest(UiRequestAccess.Administration)]
public record RegenerateApiClientSecretRequest(string ClientId) : IRequest<RegenerateApiClientSecretResponse>;

/// <summary>
/// Response containing the newly generated client secret.
/// </summary>
public record RegenerateApiClientSecretResponse(string Secret);

/// <summary>
/// Handler for <see cref="RegenerateApiClientSecretRequest"/>.
/// </summary>
public class RegenerateApiClientSecretRequestHandler : IRequestHandler<RegenerateApiClientSecretRequest, RegenerateApiClientSecretResponse>
{
    private readonly IEffectiveAuthenticationTypeReader _authenticationType;
    private readonly ApiClientService _apiClientService;

    public RegenerateApiClientSecretRequestHandler(
        IEffectiveAuthenticationTypeReader authenticationType,
        ApiClientService apiClientService)
    {
        _authenticationType = authenticationType;
        _apiClientService = apiClientService;
    }

    public async Task<RegenerateApiClientSecretResponse> Handle(RegenerateApiClientSecretRequest request, CancellationToken cancellationToken)
    {
        // The authentication-mode check comes before RegenerateSecretAsync. Moving it after the
        // call would let the secret change before the check runs.
        _authenticationType.AssertMultiMethod(nameof(RegenerateApiClientSecretRequest));

        // Because of ConfigureAwait(false), the rest of the method does not resume on the captured
        // context. The rest of the method only builds the response.
        string secret = await _apiClientService.RegenerateSecretAsync(request.ClientId, cancellationToken).ConfigureAwait(false);

        return new RegenerateApiClientSecretResponse(secret);
    }
}
