/*
 * Lets an administrator trigger a refresh of all teams taken from external sources. The handler
 * checks Active Directory team availability and the TeamRefresh permission. It then passes
 * TimeSpan.MinValue and true to the refresh scheduler and returns a completed task without
 * awaiting any refresh.
 */
using Oblatix.CyveTor.Server.Teams.ExternalSources;
using Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

[UiRequest(UiRequestAccess.Administration)]
public record RefreshAllExternalTeamsRequest : IRequest<Unit>;

public class RefreshAllExternalTeamsRequestHandler : IRequestHandler<RefreshAllExternalTeamsRequest, Unit>
{
    private readonly ExternalSourceTeamRefreshScheduler _externalSourceTeamRefreshScheduler;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly ActiveDirectoryTeamAvailability _activeDirectoryTeamAvailability;

    public RefreshAllExternalTeamsRequestHandler(
        ExternalSourceTeamRefreshScheduler externalSourceTeamRefreshScheduler,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        ActiveDirectoryTeamAvailability activeDirectoryTeamAvailability)
    {
        _externalSourceTeamRefreshScheduler = externalSourceTeamRefreshScheduler;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _activeDirectoryTeamAvailability = activeDirectoryTeamAvailability;
    }

    public Task<Unit> Handle(RefreshAllExternalTeamsRequest request, CancellationToken cancellationToken)
    {
        // Both checks run before scheduling, so an unavailable source or a caller without
        // TeamRefresh schedules nothing.
        _activeDirectoryTeamAvailability.AssertAvailable(nameof(RefreshAllExternalTeamsRequest));
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.TeamRefresh);
        // Nothing is awaited here, and the handler answers as soon as Schedule returns.
        _externalSourceTeamRefreshScheduler.Schedule(TimeSpan.MinValue, true);
        return Task.FromResult(Unit.Value);
    }
}
