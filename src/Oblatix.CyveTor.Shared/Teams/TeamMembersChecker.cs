using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Shared.Teams;

/// <summary>
/// Finds the members of the teams on which the current user is allowed an operation through a team role.
/// </summary>
public class TeamMembersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, TeamDatabase teamDatabase)
{
    /// <summary>
    /// The members, other than the current user, of the teams on which the current user is allowed the operation.
    /// </summary>
    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var teamIds = authorizationTokenAccessor.Token.GetAuthorizedTeamIds(operation);
        if (teamIds.Count == 0)
        {
            return [];
        }

        var userId = userAccessor.User.UserId;
        return (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => teamIds.Contains(t.TeamId))
            .SelectMany(t => t.Members)
            .Where(m => m.UserId != userId)
            .Distinct()
            .ToArray();
    }
}
