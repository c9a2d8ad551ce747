/*
 * Builds the data for a user-picker dropdown: the current user as "me", a sorted list of teams and
 * a sorted list of other users. Callers authorized for AccessAllTeams see every team, every user
 * including archived ones, and an "everyone" entry. Others see only their authorized teams and the
 * users who belong to them.
 */
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Controls.UserPickerDropdown;

public class UserPickerUsersAndTeamsProvider
{
	private readonly IUserDatabase _userDatabase;
	private readonly TranslationCache _translationCache;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly TeamDatabase _teamDatabase;
	private readonly IUserAccessor _userAccessor;

	public UserPickerUsersAndTeamsProvider(
		IUserAccessor userAccessor,
		TeamDatabase teamDatabase,
		IAuthorizationTokenAccessor authorizationTokenAccessor,
		IUserDatabase userDatabase,
		TranslationCache translationCache
	)
	{
		_userAccessor = userAccessor;
		_teamDatabase = teamDatabase;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_userDatabase = userDatabase;
		_translationCache = translationCache;
	}

	public async Task<UserPickerModel> Get(CancellationToken cancellationToken = default)
	{
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = true }, cancellationToken).ConfigureAwait(false);
		var teams = Array.Empty<Team>();
		UserPickerTeamModel? everyone = null;

		var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

		if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.AccessAllTeams))
		{
			var allTeams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			teams = allTeams.ToArray();
			// Id 0 marks the "everyone" entry; it is only created on this branch, so restricted
			// callers get null.
			everyone = new UserPickerTeamModel(0, translation.Translate("everyone"));
		}
		else
		{
			var teamIds = _authorizationTokenAccessor.Token.GetAuthorizedTeamIds(Operation.AccessAllTeams);

			if (teamIds.Any())
			{
				var allTeams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
				teams = allTeams
					.Where(t => teamIds.Contains(t.TeamId))
					.ToArray();
			}

			// Only memberships with a null EnvironmentId count; with no authorized team ids, teams
			// stays empty and so the user list becomes empty too.
			var teamMemberIds = teams
				.SelectMany(t => t.Members.Where(tm => tm.EnvironmentId == null).Select(m => m.UserId))
				.ToHashSet();

			users = users
				.Where(u => teamMemberIds.Contains(u.UserId))
				.ToArray();
		}

		var me = new UserPickerUserModel(_userAccessor.User.UserId, _userAccessor.User.Name, translation.Translate("me"));
		// Teams without any such membership are dropped, matching the member filter used for
		// users.
		var teamsDto = teams
			.Where(t => t.Members.Any(m => m.EnvironmentId == null))
			.Select(i => new UserPickerTeamModel(i.TeamId, i.Name))
			.OrderBy(t => t.TeamName)
			.ToArray();
		// The current user is left out here because it appears separately as me; for other users
		// the display label is just their name.
		var usersDto = users
			.Where(u => u.UserId != _userAccessor.User.UserId)
			.Select(i => new UserPickerUserModel(i.UserId, i.Name, i.Name))
			.OrderBy(u => u.UserName)
			.ToArray();

		return new UserPickerModel(everyone, me, teamsDto, usersDto);
	}
}
