/*
 * Handles an admin request to change or clear a user's primary team. Handle runs a fixed chain of
 * guards: the admin token, the user lookup, the per-user permission check and team eligibility.
 * Only when all of them pass does it call the user service to store the new team. Every guard
 * after the token check that fails returns Unit without raising an error, so the caller cannot
 * tell a skipped change from a stored one.
 */
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

public class SetPrimaryTeamRequestHandler
    : IRequestHandler<SetPrimaryTeamRequest, Unit>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IUserAccessor _userAccessor;
    private readonly IUserService _userService;
    private readonly IUserDatabase _userDatabase;
    private readonly TeamDatabase _teamDatabase;

    public SetPrimaryTeamRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor,
                                        IUserAccessor userAccessor,
                                        IUserService userService,
                                        IUserDatabase userDatabase,
                                        TeamDatabase teamDatabase)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _userService = userService;
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
    }

    public async Task<Unit> Handle(SetPrimaryTeamRequest request, CancellationToken cancellationToken)
    {
        // The admin assertion is the first step, ahead of every database read.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Admin);

        var user = await _userDatabase.GetUserAsync(request.UserId, cancellationToken)
                                      .ConfigureAwait(false);

        // A missing user and an unchanged team both end the request quietly; when the request's
        // TeamId and the stored PrimaryTeamId are both null, the user already has no primary team,
        // and that also counts as no change.
        if (user is null || user.PrimaryTeamId == request.TeamId)
        {
            // No change, do nothing!
            return Unit.Value;
        }

        // The service decides whether the current user, taken from the user accessor, may set the
        // primary team of this target user; a false answer returns Unit just like the no-change
        // case.
        var allowed = await _userService.CheckAllowedOperationsAsync(
            user,
            _userAccessor.User.UserId,
            ServerUserOperation.SetPrimaryTeam,
            cancellationToken
        ).ConfigureAwait(false);

        if (!allowed)
        {
            return Unit.Value;
        }

        // A null TeamId skips the team checks and is passed on as null to SetPrimaryTeamAsync.
        if (request.TeamId is not null)
        {
            var team = await _teamDatabase.GetAsync(request.TeamId.Value, cancellationToken)
                                          .ConfigureAwait(false);

            // A team that does not exist yields null, and null != true holds, so a missing team
            // and a team that refuses this user as primary are turned away in the same way.
            if (team?.CanBePrimaryTeamForUser(request.UserId) != true)
            {
                return Unit.Value;
            }
        }

        // The write is keyed by request.UserId; the loaded user object only feeds the checks
        // above.
        await _userService.SetPrimaryTeamAsync(request.UserId, request.TeamId, cancellationToken)
                          .ConfigureAwait(false);

        return Unit.Value;
    }
}
