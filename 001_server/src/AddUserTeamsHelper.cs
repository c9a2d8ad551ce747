/*
 * Validates the teams chosen for a new user, then adds the user to them. GetValidatedTeamsAsync
 * runs before the user exists, so a bad team ID fails before anything is saved. AssignAsync takes
 * the validated array and saves each team with the user added as a member.
 */
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

public static class AddUserTeamsHelper
{
	public static async Task<Team[]> GetValidatedTeamsAsync(
		TeamDatabase teamDatabase,
		int[] teamIds,
		int? primaryTeamId,
		CancellationToken cancellationToken)
	{
		// The primary-team check runs before any database read, so a primary ID outside teamIds
		// fails at once.
		if (primaryTeamId.HasValue && !teamIds.Contains(primaryTeamId.Value))
		{
			throw new ArgumentValidationException("The primary team must be one of the assigned teams.");
		}

		var allTeams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		// Duplicate IDs collapse here, so [3, 3, 5] yields two teams. An empty array yields an
		// empty result.
		return teamIds.Distinct()
			.Select(teamId =>
			{
				var team = allTeams.FirstOrDefault(t => t.TeamId == teamId)
				           ?? throw new ArgumentValidationException($"Unknown team '{teamId}'.");
				// Teams with a non-null Source get their members from a directory, so manual
				// membership is rejected.
				if (team.Source is not null)
				{
					throw new ArgumentValidationException(
						$"Team '{team.Name}' gets its members from a directory.");
				}

				return team;
			})
			.ToArray();
	}

	public static async Task AssignAsync(
		TeamDatabase teamDatabase,
		IUserService userService,
		Team[] teams,
		int? primaryTeamId,
		int userId,
		CancellationToken cancellationToken)
	{
		foreach (var team in teams)
		{
			await teamDatabase.SaveAsync(team.AddMembers(new TeamMember(userId)), cancellationToken)
				.ConfigureAwait(false);
		}

		// The primary team is set after every membership is saved.
		if (primaryTeamId.HasValue)
		{
			await userService.SetPrimaryTeamAsync(userId, primaryTeamId, cancellationToken).ConfigureAwait(false);
		}
	}
}
