/*
 * Creates or updates a team and its member list on an administrator's request. It first rejects
 * name clashes with other teams, then loads or creates the team and refuses to edit teams that
 * carry an external source. Members come either from user ids or from "username;device" strings.
 * On the string path, device display names are turned into environment ids and usernames are
 * matched to stored users ignoring case. Under Windows authentication, names found in Windows but
 * not yet stored are also added. The resulting team is saved through the team database.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams
{
    public class SaveTeamRequestHandler : IRequestHandler<SaveTeamRequest, Unit>
    {
        private readonly IUserDatabase _userDatabase;
        private readonly IUserService _userService;
        private readonly TeamDatabase _teamDatabase;
        private readonly IWindowsUserFinder _windowsUserFinder;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

        public SaveTeamRequestHandler(
            IUserDatabase userDatabase,
            IUserService userService,
            TeamDatabase teamDatabase,
            IWindowsUserFinder windowsUserFinder,
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase)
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
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Administration);

            // On a MultiMethod server members must be given as ids: a non-empty username list
            // without ids is refused, while a null or empty one falls through.
            if (_effectiveAuthenticationTypeReader.IsMultiMethod() && request.SelectedUserIds == null
                && request.SelectedUsers is { Length: > 0 })
            {
                throw new ValidationException("A MultiMethod server assigns team members by user id.");
            }

            // The full team list serves both the name-clash check and the lookup of the team being
            // edited.
            var allTeams = await _teamDatabase.GetAllAsync();
            // This maps each environment's device display name to its environment id, used later
            // to turn the device part of a member string into an id.
            var environmentIdsByDeviceDisplayNames =
                await GetEnvironmentIdOrDeviceDisplayName(getEnvironmentIdAsValue: true, cancellationToken)
                    .ConfigureAwait(false);
            // Test for duplicates
            if (allTeams.Any(t =>
                    !(request.TeamId.HasValue && request.TeamId == t.TeamId) &&
                    t.Name.Equals(request.TeamName, StringComparison.OrdinalIgnoreCase)))
            {
                // The team whose id matches the request is skipped, so renaming "ops" to "Ops"
                // passes, while any other team named "OPS" in any casing lands here.
                throw new Exception($"Team with name {request.TeamName} already exists.");
            }

            // A null id creates a new team; otherwise Single throws unless exactly one loaded team
            // has that id.
            var team = request.TeamId == null
                ? Team.CreateNew(request.TeamName)
                : allTeams
                    .Single(t => t.TeamId == request.TeamId.Value)
                    .UpdateName(request.TeamName);

            // The check needs a nonzero TeamId, so a team whose id is still zero passes even with
            // a Source set.
            if (team.TeamId != 0 && team.Source != null)
            {
                throw new InvalidOperationException($"Can no edit external team.");
            }

            // Ids take precedence over username strings, and an empty id array clears all members
            // without querying users.
            if (request.SelectedUserIds != null)
            {
                team = team.SetMembers(request.SelectedUserIds.Length == 0
                    ? Array.Empty<TeamMember>()
                    : await GetMembersByUserIdsAsync(team, request.SelectedUserIds, cancellationToken).ConfigureAwait(false));
            }
            else if (request.SelectedUsers.Any())
            {
                // For example, "alice;Laptop" becomes ("alice", "Laptop") and "bob" becomes
                // ("bob", null).
                var parsedTeamMembers = request.SelectedUsers.Select(ParseTeamMember).ToArray();
                var parsedUsernames = parsedTeamMembers.Select(t => t.userName).Distinct().ToArray();
                // Keys ignore case, so a parsed "ALICE" matches a stored "alice".
                var serverUsers = (await GetServerUsersAsync(parsedUsernames, cancellationToken)).ToDictionary(
                    su => su.Username.MustNotBeNull($"{nameof(su)}.{nameof(su.Username)}"),
                    su => su,
                    StringComparer.OrdinalIgnoreCase);

                // Names with no matching server user are dropped, and an empty device part gives a
                // member with no environment id.
                var updatedMembers = parsedTeamMembers
                    .Where(tm => serverUsers.ContainsKey(tm.userName))
                    .Select(tm => new TeamMember(serverUsers[tm.userName].UserId, string.IsNullOrEmpty(tm.deviceDisplayName) ? null : environmentIdsByDeviceDisplayNames[tm.deviceDisplayName]));

                team = team.SetMembers(updatedMembers);
            }

            await _teamDatabase.SaveAsync(team, cancellationToken);

            return Unit.Value;
        }

        /// <summary>
        /// Users who stay selected keep their existing entries along with their environment ids,
        /// and newly selected users get one entry with none. Ids with no stored user are dropped.
        /// For example, members (5, envA) and (5, envB) with selection [5, 7] give (5, envA), (5,
        /// envB), (7, null).
        /// </summary>
        private async Task<TeamMember[]> GetMembersByUserIdsAsync(Team team, int[] selectedUserIds, CancellationToken cancellationToken)
        {
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(selectedUserIds), cancellationToken).ConfigureAwait(false);
            var currentMembers = team.Members.ToLookup(m => m.UserId);
            return users
                .SelectMany(u => currentMembers[u.UserId].DefaultIfEmpty(new TeamMember(u.UserId, null)))
                .ToArray();
        }

        /// <summary>
        /// Loads all timeline environments and keys them by display name when the flag is true, or
        /// by environment id when it is false.
        /// </summary>
        private async Task<Dictionary<string, string>> GetEnvironmentIdOrDeviceDisplayName(
            bool getEnvironmentIdAsValue,
            CancellationToken cancellationToken)
        {
            if (getEnvironmentIdAsValue)
            {
                var environments = await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

                return environments.ToDictionary(e => e.DeviceDisplayName, e => e.Environment.EnvironmentId);
            }
            else
            {
                var environments = await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

                return environments.ToDictionary(e => e.Environment.EnvironmentId, e => e.DeviceDisplayName);
            }
        }

        /// <summary>
        /// Splits at the first ';' into user name and device display name. Without a separator, or
        /// with ';' only as the last character, the whole trimmed string becomes the user name and
        /// the device is null.
        /// </summary>
        private (string userName, string? deviceDisplayName) ParseTeamMember(string teamMember)
        {
            var separatorLocation = teamMember.IndexOf(';');

            if (separatorLocation != -1 && separatorLocation != teamMember.Length-1)
            {
                return (teamMember[.. separatorLocation], teamMember[(separatorLocation + 1) ..]);
            }

            return (teamMember.Trim(), null);
        }

        /// <summary>
        /// Finds stored users whose names match any parsed name, ignoring case; only under Windows
        /// authentication does it look further.
        /// </summary>
        private async Task<ServerUser[]> GetServerUsersAsync(string[] parsedUsernames, CancellationToken cancellationToken)
        {
            var existingUsers = (await _userDatabase.GetAllUsersAsync(cancellationToken)).Where(a => parsedUsernames.Any(p => string.Equals(a.Username, p, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (_effectiveAuthenticationTypeReader.Value != "Windows")
            {
                return existingUsers;
            }
            // Names not already stored are looked up in Windows only when the process runs on
            // Windows, and names the finder cannot resolve are skipped.
            var selectedWindowsUsers =
                OperatingSystem.IsWindows()
                    ? parsedUsernames
                        .Except(existingUsers.Select(x => x.Username.MustNotBeNull($"{nameof(x)}.{nameof(x.Username)}")), StringComparer.OrdinalIgnoreCase)
                        .Select(_windowsUserFinder.Find)
                        .Where(u => u != null)
                        .Cast<IUserSource>()
                        .ToArray()
                    : Array.Empty<IUserSource>();
            // The Windows users found are passed to GetOrCreateUsersAsync, and its result is
            // merged with the users already stored.
            var newUsers = await _userService.GetOrCreateUsersAsync(selectedWindowsUsers, cancellationToken);
            return existingUsers.Union(newUsers).ToArray();
        }
    }
}
