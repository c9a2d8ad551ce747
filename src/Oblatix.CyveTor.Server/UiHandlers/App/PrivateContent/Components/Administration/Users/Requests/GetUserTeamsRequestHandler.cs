/*
 * Returns, for admins only, the teams that list the given user as a member, sorted by name,
 * together with the user's primary team id. An unknown user id throws not found.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

/// <summary>
/// The teams a user is a member of, by name, and the user's primary team.
/// </summary>
public class GetUserTeamsRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserDatabase userDatabase,
    TeamDatabase teamDatabase) : IRequestHandler<GetUserTeamsRequest, GetUserTeamsResponse>
{
    public async Task<GetUserTeamsResponse> Handle(GetUserTeamsRequest request, CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.Admin);

        var user = await userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false)
                   ?? throw new NotFoundException($"User {request.UserId} not found.");
        var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Membership is matched on UserId, and names are ordered ignoring case under the current
        // culture.
        return new GetUserTeamsResponse(
            teams.Where(t => t.Members.Any(m => m.UserId == user.UserId))
                .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(t => new TeamModel(t.TeamId, t.Name))
                .ToArray(),
            user.PrimaryTeamId);
    }
}
