using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
	/// Passing null as the id list means every user is considered.
	/// </summary>
	public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(
		CancellationToken cancellationToken = default)
	{
		return await GetUsersVisibleToCurrentUserAsync(userIdsToCheck: null, cancellationToken).ConfigureAwait(false);
	}

	public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(
		int[] userIdsToCheck,
		CancellationToken cancellationToken = default)
	{
		// Handle case where user ids to check are specified and set is empty
		if (userIdsToCheck?.Length == 0)
		{
			// An empty list yields no users, while null means all users; the two must stay
			// distinct.
			return [];
		}

		// If multitenancy is enabled, we will currently show only data of the current user
		if (_multitenancySettings.Enabled)
		{
			// With multitenancy the result is at most the current user, whatever the permissions.
			return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId)
				? [_userAccessor.User]
				: [];
		}

		// If only the current user is requested, return logged in user
		if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
		{
			// Shortcut that skips the database and the permission check, since a user always sees
			// themselves.
			return [_userAccessor.User];
		}

		// Get relevant user data
		ServerUser[] users = userIdsToCheck == null
			? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
			: await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

		// No need to continue if authorized to list all users
		if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ListUsersAndSummaries))
		{
			return users;
		}

		// Not authorized to list all users, filter by team members
		// with ListUsersAndSummaries (non-anonymous) permission
		TeamMember[] teamMembers = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(
				Operation.ListUsersAndSummaries, cancellationToken)
			.ConfigureAwait(false);

		// Adds the current user even when they belong to no team. For example, ids [3,5,7] with
		// current user 3 and authorized team member 5 return users 3 and 5.
		var returnUserIds = teamMembers.Select(tm => tm.UserId).Append(_userAccessor.User.UserId).ToHashSet();

		return users.Where(u => returnUserIds.Contains(u.UserId)).ToArray();
	}
}
