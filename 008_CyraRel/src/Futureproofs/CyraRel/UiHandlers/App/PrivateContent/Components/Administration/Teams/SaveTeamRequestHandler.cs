/*
 * Saves a team from an administration UI request. After a team-admin check it validates the name,
 * loads or creates the team, replaces its members if asked, and stores it. Members come either
 * from user ids, which keep any existing device environment of a retained member, or from
 * "username;device" strings matched to server users and to timeline environment display names. On
 * Windows-authenticated servers, usernames with no matching server user may first be imported as
 * new users.
 */
using System.ComponentModel.DataAnnotations;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

public class SaveTeamRequestHandler : IRequestHandler<SaveTeamRequest, Unit>
{
    private readonly IUserDatabase _userDatabase;
    private readonly IUserService _userService;
    private readonly TeamDatabase _teamDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

    public SaveTeamRequestHandler(IUserDatabase userDatabase, IUserService userService, TeamDatabase teamDatabase, IWindowsUserFinder windowsUserFinder, IAuthorizationTokenAccessor authorizationTokenAccessor, IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader, TimelineEnvironmentDatabase timelineEnvironmentDatabase)
    {
        _userDatabase = userDatabase;
        _userService = userService;
        _teamDatabase = teamDatabase;
        _windowsUserFinder = windowsUserFinder;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
    }

    public async Task<Unit> Handle(SaveTeamRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.TeamAdmin);

        // MultiMethod servers accept members only as user ids, so a request that carries usernames
        // without ids is rejected.
        if (_effectiveAuthenticationTypeReader.IsMultiMethod() && request.SelectedUserIds == null && request.SelectedUsers is { Length: > 0 })
            throw new ValidationException("A MultiMethod server assigns team members by user id.");

        var allTeams = await _teamDatabase.GetAllAsync(CancellationToken.None);
        // Maps each device display name to its environment id, for resolving the device part of
        // username entries; ToDictionary throws if two environments share a display name.
        var environmentIdsByDeviceDisplayNames = await GetEnvironmentIdOrDeviceDisplayName(true, cancellationToken).ConfigureAwait(false);
        // Team names must be unique ignoring case; the team being saved is skipped, so keeping its
        // name or changing its casing passes.
        if (allTeams.Any(a => request.TeamId != a.TeamId && a.Name.Equals(request.TeamName, StringComparison.OrdinalIgnoreCase)))
            throw new Exception($"Team with name {request.TeamName} already exists.");
        // A null id creates a new team; otherwise Single throws when no stored team has that id.
        var team = request.TeamId == null ? Team.CreateNew(request.TeamName, null) : allTeams.Single(a => a.TeamId == request.TeamId.Value).UpdateName(request.TeamName);
        // A stored team (non-zero id) that has a Source is refused; only teams without a Source
        // can be changed here.
        if (team.TeamId != 0 && team.Source != null)
            throw new InvalidOperationException("Can no edit external team.");

        // Ids take precedence over usernames, and an empty id array clears all members; with null
        // ids and no usernames the members stay as they were.
        if (request.SelectedUserIds != null)
        {
            if (request.SelectedUserIds.Length > 0)
                team = team.SetMembers(await GetMembersByUserIdsAsync(team, request.SelectedUserIds, cancellationToken).ConfigureAwait(false));
            else
                team = team.SetMembers(Array.Empty<TeamMember>());
        }
        else if (request.SelectedUsers is { Length: > 0 })
        {
            // For example, "alice;PC1" gives ("alice", "PC1"), while "bob" and "bob;" both give
            // ("bob", null).
            var parsedTeamMembers = request.SelectedUsers.Select(ParseTeamMember).ToArray();
            var parsedUsers = parsedTeamMembers.Select(a => a.username).Distinct().ToArray();
            var serverUsers = (await GetServerUsersAsync(parsedUsers, cancellationToken)).ToDictionary(a => a.Username.MustNotBeNull("su.Username"), a => a, StringComparer.OrdinalIgnoreCase);
            // Entries whose username matches no server user are dropped; a device name missing
            // from the environment map throws KeyNotFoundException.
            var teamMembers = parsedTeamMembers
                .Where(a => serverUsers.ContainsKey(a.username))
                .Select(a => new TeamMember(serverUsers[a.username].UserId, string.IsNullOrEmpty(a.deviceDisplayName) ? null : environmentIdsByDeviceDisplayNames[a.deviceDisplayName]));
            team = team.SetMembers(teamMembers);
        }

        await _teamDatabase.SaveAsync(team, cancellationToken);
        return Unit.Value;
    }

    private async Task<TeamMember[]> GetMembersByUserIdsAsync(Team team, int[] selectedUserIds, CancellationToken cancellationToken)
    {
        var selectedUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(selectedUserIds), cancellationToken).ConfigureAwait(false);
        var currentMembers = team.Members.ToLookup(a => a.UserId);
        // Retained users keep their existing entries, and new ones get no environment. For
        // example, if the team has user 5 on "E1" and ids [5, 7] are selected, the result is (5,
        // "E1") and (7, null). Ids not found in the database are dropped.
        return selectedUsers.SelectMany(a => currentMembers[a.UserId].DefaultIfEmpty(new TeamMember(a.UserId, null))).ToArray();
    }

    private async Task<Dictionary<string, string>> GetEnvironmentIdOrDeviceDisplayName(bool getEnvironmentIdAsValue, CancellationToken cancellationToken)
    {
        // True keys the map by device display name with environment ids as values; false gives the
        // reverse map.
        if (getEnvironmentIdAsValue)
        {
            var environments = await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            return environments.ToDictionary(a => a.DeviceDisplayName, a => a.Environment.EnvironmentId);
        }
        else
        {
            var environments = await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            return environments.ToDictionary(a => a.Environment.EnvironmentId, a => a.DeviceDisplayName);
        }
    }

    private (string username, string? deviceDisplayName) ParseTeamMember(string teamMember)
    {
        var n = teamMember.IndexOf(';');
        // The device part is taken only when a semicolon exists and is not the last character;
        // only a username without a device part is trimmed.
        return n == -1 || n == teamMember.Length - 1 ? (teamMember.Trim(), null) : (teamMember[..n], teamMember[(n + 1)..]);
    }

    private async Task<ServerUser[]> GetServerUsersAsync(string[] parsedUsernames, CancellationToken cancellationToken)
    {
        var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken);
        var existingServerUsers = allUsers.Where(a => parsedUsernames.Any(b => string.Equals(a.Username, b, StringComparison.OrdinalIgnoreCase))).ToArray();
        // Only Windows-authenticated servers import missing users; other servers return just the
        // matches found.
        if (_effectiveAuthenticationTypeReader.Value != "Windows")
            return existingServerUsers;

        // On Windows, each requested name with no existing user is looked up through the Windows
        // user finder, names it cannot find are dropped, and the rest are passed to
        // GetOrCreateUsersAsync.
        var windowsUsers = OperatingSystem.IsWindows()
            ? parsedUsernames.Except(existingServerUsers.Select(a => a.Username.MustNotBeNull("x.Username")).Distinct(), StringComparer.OrdinalIgnoreCase).Select(_windowsUserFinder.Find).Where(a => a != null).Cast<IUserSource>().ToArray()
            : Array.Empty<IUserSource>();
        var userImports = await _userService.GetOrCreateUsersAsync(windowsUsers, cancellationToken);
        var selectedUsers = existingServerUsers.Union(userImports);
        return selectedUsers.ToArray();
    }
}
