/*
 * Lets an administrator refresh one external-source team, identified by its team id. It makes the
 * same availability and TeamRefresh checks as the all-teams refresh. It then awaits the refresh
 * service directly, so the response comes only after RefreshTeamAsync completes, and any exception
 * from it reaches the caller.
 */
using Oblatix.CyveTor.Server.Teams.ExternalSources;
using Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

[UiRequest(UiRequestAccess.Administration)]
public record RefreshSingleExternalTeamRequest(int TeamId) : IRequest<Unit>;

public class RefreshSingleExternalTeamRequestHandler : IRequestHandler<RefreshSingleExternalTeamRequest, Unit>
{
    private readonly ExternalSourceTeamRefreshService _externalSourceTeamRefreshService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly ActiveDirectoryTeamAvailability _activeDirectoryTeamAvailability;

    public RefreshSingleExternalTeamRequestHandler(
        ExternalSourceTeamRefreshService externalSourceTeamRefreshService,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        ActiveDirectoryTeamAvailability activeDirectoryTeamAvailability)
    {
        _externalSourceTeamRefreshService = externalSourceTeamRefreshService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _activeDirectoryTeamAvailability = activeDirectoryTeamAvailability;
    }

    public async Task<Unit> Handle(RefreshSingleExternalTeamRequest request, CancellationToken cancellationToken)
    {
        _activeDirectoryTeamAvailability.AssertAvailable(nameof(RefreshSingleExternalTeamRequest));
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.TeamRefresh);
        // The request's cancellation token is handed on to the refresh service.
        await _externalSourceTeamRefreshService.RefreshTeamAsync(request.TeamId, cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }
}
