/*
 * Works out which users the current user may see, optionally limited to a given set of user ids.
 * Where no database load is needed it returns early. Otherwise it loads the users and keeps all of
 * them when the token allows ViewTeamTimelines. If not, it keeps only the current user plus the
 * team members the current user is authorized to view that way.
 */
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users.Filtering;

public class VisibleUsersChecker
{
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TeamMembersChecker _teamMembersChecker;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public VisibleUsersChecker(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor,
        IUserDatabase userDatabase,
        IMultitenancySettings multitenancySettings,
        TeamMembersChecker teamMembersChecker)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _teamMembersChecker = teamMembersChecker;
    }

    /// <summary>
    /// Passing null means no id filter, so every user is a candidate.
    /// </summary>
    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default) =>
        await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);

    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(
        int[]? userIdsToCheck,
        CancellationToken cancellationToken = default)
    {
        // An empty list returns nothing at once, unlike null, which means all users.
        if (userIdsToCheck?.Length == 0)
        {
            return [];
        }

        // With multitenancy the current user is the only user who can be visible: for example, ids
        // [3, 7] with current user 7 give that user, while [3] gives an empty array.
        if (_multitenancySettings.Enabled)
        {
            return userIdsToCheck is null || userIdsToCheck.Contains(_userAccessor.User.UserId)
                ? [_userAccessor.User]
                : [];
        }

        // OBLATIX-501 - for local user its possible that have many userIds. No need to load all users. 
        // Load only current user is enough. This function by default is used for cheking team editor rights.
        // No need to add user if the filter is given from query by front end.
        if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
        {
            return [_userAccessor.User];
        }

        var users = userIdsToCheck is null
            ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
            : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

        // Holders of ViewTeamTimelines see every loaded user without team filtering.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewTeamTimelines))
        {
            return users;
        }

        var teamMembers = await _teamMembersChecker
            .GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewTeamTimelines, cancellationToken)
            .ConfigureAwait(false);

        // The current user is always appended, so they stay visible even without team membership,
        // and the set also drops duplicate ids.
        var returnUserIds = teamMembers.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();

        return users
            .Where(a => returnUserIds.Contains(a.UserId))
            .ToArray();
    }
}
