/*
 * Makes a user's memberships in hand-maintained teams match the requested team list, then sets or
 * clears the user's primary team. Every check runs before anything is saved: caller permissions,
 * that the user exists, that the primary team is in the list, and that each listed team exists. A
 * listed team must also be either hand-maintained or one for which CanBePrimaryTeamForUser is
 * already true. Only teams without a Source are then changed, each saved separately and only when
 * its membership differs from the request.
 */
using System.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

public class SaveUserTeamsRequestHandler : IRequestHandler<SaveUserTeamsRequest, Unit>
{
	private readonly IUserService _userService;
	private readonly IUserDatabase _userDatabase;
	private readonly TeamDatabase _teamDatabase;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

	public SaveUserTeamsRequestHandler(IUserService userService, IUserDatabase userDatabase, TeamDatabase teamDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor)
	{
		_userService = userService;
		_userDatabase = userDatabase;
		_teamDatabase = teamDatabase;
		_authorizationTokenAccessor = authorizationTokenAccessor;
	}

	public async Task<Unit> Handle(SaveUserTeamsRequest request, CancellationToken cancellationToken)
	{
		if (!_userService.CanEditUsers)
			throw new SecurityException("User is not authorized to edit users.");

		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.Admin);

		var user = await _userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false);
		if (user == null)
			throw new OperationValidationException($"User with ID {request.UserId} not found.");

		// A null PrimaryTeamId skips this check and later clears the primary team.
		if (request.PrimaryTeamId.HasValue && !request.TeamIds.Contains(request.PrimaryTeamId.Value))
			throw new ArgumentValidationException("The primary team must be one of the assigned teams.");

		var allTeams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

		foreach (var teamId in request.TeamIds)
		{
			var team = allTeams.FirstOrDefault(t => t.TeamId == teamId) ?? throw new ArgumentValidationException($$"""Unknown team '{{teamId}}'.""");
			// A directory team passes only when CanBePrimaryTeamForUser is already true, so
			// listing one never adds the user to it.
			if (team.Source != null && !team.CanBePrimaryTeamForUser(request.UserId))
				throw new ArgumentValidationException($$"""Team '{{team.Name}}' gets its members from a directory.""");
		}

		// Directory teams are skipped, so leaving one out of the request does not remove the user
		// from it.
		foreach (var team in allTeams.Where(t => t.Source is null))
		{
			var assigned = request.TeamIds.Contains(team.TeamId);
			var isMember = team.CanBePrimaryTeamForUser(request.UserId);
			// Teams that already match the request are not saved.
			if (assigned == isMember)
				continue;

			// Adding creates an entry with no environment. Removing drops only the user's entries
			// with no EnvironmentId, so entries tied to an environment are kept.
			var updated = assigned
				? team.AddMembers(new TeamMember(request.UserId, null))
				: team.SetMembers(team.Members.Where(m => m.UserId != request.UserId || m.EnvironmentId != null));
			await _teamDatabase.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
		}

		// Runs only after all membership changes are saved.
		await _userService.SetPrimaryTeamAsync(request.UserId, request.PrimaryTeamId, cancellationToken).ConfigureAwait(false);

		return Unit.Value;
	}
}
