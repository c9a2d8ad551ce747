/*
 * Serves the team administration view with the members of one Active Directory group. Members
 * whose Windows SIDs belong to users already known to the server come first, sorted by name, and
 * the rest follow, also sorted by name. The handler checks that Active Directory teams are
 * available and that the caller may write teams before it reads the user database or queries the
 * directory, so a refused request does no lookups.
 */
using Oblatix.CyveTor.Server.ActiveDirectory;
using Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

public class GetActiveDirectoryUsersForGroupRequestHandler : IRequestHandler<GetActiveDirectoryUsersForGroupRequest, GetActiveDirectoryUsersForGroupResponse>
{
    private readonly IActiveDirectoryApi _activeDirectoryApi;
    private readonly IUserDatabase _userDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly ActiveDirectoryTeamAvailability _activeDirectoryTeamAvailability;

    public GetActiveDirectoryUsersForGroupRequestHandler(IActiveDirectoryApi activeDirectoryApi, IUserDatabase userDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor, ActiveDirectoryTeamAvailability activeDirectoryTeamAvailability)
    {
        _activeDirectoryApi = activeDirectoryApi;
        _userDatabase = userDatabase;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _activeDirectoryTeamAvailability = activeDirectoryTeamAvailability;
    }

    public async Task<GetActiveDirectoryUsersForGroupResponse> Handle(GetActiveDirectoryUsersForGroupRequest request, CancellationToken cancellationToken)
    {
        _activeDirectoryTeamAvailability.AssertAvailable(nameof(GetActiveDirectoryUsersForGroupRequest));
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.TeamWrite);
        var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // Flattens every server user's SIDs into one set, so each group member can be matched with
        // a single lookup.
        var serverUserSids = allUsers.SelectMany(ActiveDirectoryGroupMembership.GetWindowsSids).ToHashSet();
        var group = _activeDirectoryApi.GetGroup(request.DomainName, request.GroupSid, includeUsers: true);
        var activeDirectoryUsers = Array.Empty<ActiveDirectoryUserModel>();
        // A missing group and a group with no users both give the same empty list.
        if (group?.Users == null || group.Users.Count == 0)
        {
            return new GetActiveDirectoryUsersForGroupResponse(activeDirectoryUsers);
        }

        var sortedMatchedActiveDirectoryUsers = group.Users
            .Where(groupUser => serverUserSids.Contains(groupUser.Sid))
            .OrderBy(u => u.Name)
            .ToHashSet(u => u.Sid);
        // Gives each matched SID its position in the name-sorted sequence; for example, Bob gets 0
        // and Carol gets 1.
        var indexMap = sortedMatchedActiveDirectoryUsers.Select((sid, index) => (sid, index)).ToDictionary(x => x.sid, x => x.index);

        // Members not in the map get int.MaxValue, so they sort after all matched members and then
        // by name. For a group of Carol (known), Alice (unknown) and Bob (known), the result is
        // Bob, Carol, Alice. Unmatched members are still returned.
        activeDirectoryUsers = group.Users
            .OrderBy(s => indexMap.GetValueOrDefault(s.Sid, int.MaxValue))
            .ThenBy(c => c.Name)
            .Select(u => new ActiveDirectoryUserModel(u.Name, u.Sid))
            .ToArray();
        return new GetActiveDirectoryUsersForGroupResponse(activeDirectoryUsers);
    }
}
