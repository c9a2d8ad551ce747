/*
 * Brings teams linked to an external source in line with that source, using the reader registered
 * under the source's name. Both public methods take the same async lock and load every team and
 * the non-deleted users once. They pass these to RefreshAsync, which works out the new members and
 * name and saves a team only when one of them changed. RefreshAllAsync logs a failing team and
 * goes on to the next one, while RefreshTeamAsync lets the error reach its caller.
 */
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

/// <summary>
/// Brings the teams with an external source up to date: their members become the server's users that the source has
/// in the team (none where the source no longer has it), and their name the source's, unless another team has it.
/// One refresh runs at a time.
/// </summary>
public class ExternalSourceTeamRefreshService(
    TeamDatabase teamDatabase,
    IUserDatabase userDatabase,
    TeamSourceRegistry teamSourceRegistry,
    ILogger<ExternalSourceTeamRefreshService> logger)
{
    /// <summary>
    /// Serializes the two public methods, so two refreshes never save the same team from separate
    /// loads.
    /// </summary>
    private readonly AsyncLock _lock = new();

    /// <summary>
    /// Refreshes every external team; a team that fails is logged and the others are still refreshed.
    /// </summary>
    public async Task RefreshAllAsync(CancellationToken cancellationToken)
    {
        using var _ = await _lock.LockAsync(cancellationToken).ConfigureAwait(false);
        var allTeams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Loaded once per run and shared by every team; the reader matches source members only
        // against these users.
        var users = await GetUsersAsync(cancellationToken).ConfigureAwait(false);
        foreach (var team in allTeams.Where(t => t.Source != null))
        {
            // A failure is logged and the loop continues; once cancellation is requested, the
            // exception is not caught and it ends the run.
            try
            {
                await RefreshAsync(team, allTeams, users, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                logger.LogError(exception, "Refreshing external team {TeamId} ({TeamName}) failed.", team.TeamId, team.Name);
            }
        }
    }

    public async Task RefreshTeamAsync(int teamId, CancellationToken cancellationToken)
    {
        using var _ = await _lock.LockAsync(cancellationToken).ConfigureAwait(false);
        var allTeams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // A team that exists but has no source is rejected the same way as a missing id.
        var team = allTeams.FirstOrDefault(t => t.TeamId == teamId && t.Source != null)
                   ?? throw new InvalidOperationException($"Team {teamId} is not an external team.");
        await RefreshAsync(team, allTeams, await GetUsersAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
    }

    private async Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken) =>
        (await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Where(u => !u.Deleted).ToArray();

    private async Task RefreshAsync(Team team, Team[] allTeams, ServerUser[] users, CancellationToken cancellationToken)
    {
        var source = team.Source!;
        var reader = teamSourceRegistry.GetExternalSourceTeamReader(source.SourceName)
                     ?? throw new InvalidOperationException($"No reader is registered for team source '{source.SourceName}'.");
        var sourceTeam = await reader.GetAsync(source.Details, users, cancellationToken).ConfigureAwait(false);
        // A null result means the source no longer has the team, and the empty set below removes
        // all its members.
        if (sourceTeam == null)
        {
            logger.LogWarning("External team {TeamId} ({TeamName}) is no longer in source '{SourceName}'; it is left without members.",
                team.TeamId, team.Name, source.SourceName);
        }

        // Members are ordered by user id, so source ids {7, 3} become members 3, 7.
        var updated = team.SetMembers((sourceTeam?.UserIds ?? new HashSet<int>()).Order().Select(userId => new TeamMember(userId)));
        // A rename is skipped when another team already has the name, ignoring case: source name
        // "Ops" beside an existing "ops" keeps the old name.
        if (sourceTeam != null && sourceTeam.Name != team.Name &&
            !allTeams.Any(t => t.TeamId != team.TeamId && t.Name.Equals(sourceTeam.Name, StringComparison.OrdinalIgnoreCase)))
        {
            updated = updated.UpdateName(sourceTeam.Name);
        }

        // Members are compared as sets, so a different order alone does not cause a save.
        if (updated.Name != team.Name || !updated.Members.ToHashSet().SetEquals(team.Members))
        {
            await teamDatabase.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
            logger.LogInformation("External team {TeamId} ({TeamName}) refreshed: {MemberCount} members.", team.TeamId, updated.Name, updated.Members.Count);
        }
    }
}
