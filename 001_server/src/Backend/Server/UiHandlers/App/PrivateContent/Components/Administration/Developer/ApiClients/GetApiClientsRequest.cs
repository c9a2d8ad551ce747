/*
 * Lists all API clients for the administration UI, each with the time it was last used. After the
 * multi-method check, it loads the clients from ApiClientService. Only when there is at least one
 * client does it load usage records from ApiUsageRecorder, keep those of type "client", and join
 * them to the clients by client ID. The clients are sorted by name, ignoring case, before they are
 * mapped to models.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Developer.ApiClients;

/// <summary>
/// Returns all configured multi-method API clients.
/// </summary>
[UiRequest(UiRequestAccess.Administration)]
public record GetApiClientsRequest : IRequest<GetApiClientsResponse>;

/// <summary>
/// Response containing the configured API clients.
/// </summary>
public record GetApiClientsResponse(ApiClientModel[] Clients);

/// <summary>
/// Handler for <see cref="GetApiClientsRequest"/>.
/// </summary>
public class GetApiClientsRequestHandler : IRequestHandler<GetApiClientsRequest, GetApiClientsResponse>
{
    private readonly IEffectiveAuthenticationTypeReader _authenticationType;
    private readonly ApiClientService _apiClientService;
    private readonly ApiUsageRecorder _apiUsageRecorder;

    public GetApiClientsRequestHandler(
        IEffectiveAuthenticationTypeReader authenticationType,
        ApiClientService apiClientService,
        ApiUsageRecorder apiUsageRecorder)
    {
        _authenticationType = authenticationType;
        _apiClientService = apiClientService;
        _apiUsageRecorder = apiUsageRecorder;
    }

    public async Task<GetApiClientsResponse> Handle(GetApiClientsRequest request, CancellationToken cancellationToken)
    {
        _authenticationType.AssertMultiMethod(nameof(GetApiClientsRequest));

        var clients = await _apiClientService.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // When there are no clients, the usage records are never read and an empty array is
        // returned.
        if (clients.Count == 0)
            return new GetApiClientsResponse([]);

        var usages = await _apiUsageRecorder.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // Only usages whose Type is "client" refer to API clients. ToDictionary throws if two of
        // them share a TargetId, so there must be at most one client usage record per TargetId.
        var lastUsedUtcTimeByClientId = usages
            .Where(u => u.Type == "client")
            .ToDictionary(u => u.TargetId, u => u.LastUsedUtcTime);

        // Ordering is ordinal and case-insensitive, so "alpha" sorts before "Beta". A client with
        // no matching usage record gets a null last-used time.
        ApiClientModel[] models = clients
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Select(c => ApiClientModel.Create(
                c,
                lastUsedUtcTimeByClientId.TryGetValue(c.ClientId, out var lastUsedUtcTime)
                    ? lastUsedUtcTime
                    : null))
            .ToArray();

        return new GetApiClientsResponse(models);
    }
}
