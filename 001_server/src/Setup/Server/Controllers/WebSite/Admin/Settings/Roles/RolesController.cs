/*
 * Serves the admin role settings screen: it lists every shown server role and each team's reader
 * and editor roles with their members, returns one role's members for editing, and saves a new
 * member set for a role. Every action first asserts that the caller's token allows Manage.
 * Behaviour splits on the effective authentication type. Under MultiMethod, members travel as user
 * ids and no full user list is sent. Otherwise usernames travel as text lines, and under Windows
 * authentication names not yet known may be looked up and created. Saving the administrator role
 * carries extra checks before anything is written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Roles
{
    /// <summary>
    /// The list action answers at the route root, while both edit actions share the edit path and
    /// are told apart by HTTP verb.
    /// </summary>
    [Route("ui-api/roles")]
    public class RolesController : Controller
    {
        private readonly IUserDatabase _userDatabase;
        private readonly IUserService _userService;
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly IWindowsUserFinder _windowsUserFinder;
        private readonly Oblatix.CyveTor.Shared.Teams.TeamDatabase _teamDatabase;
        private readonly ResourceService _resourceService;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
        private readonly TranslationCache _translationCache;
        private readonly RuntimeContext _runtimeContext;
        private readonly AdministratorRoleGuard _administratorRoleGuard;

        /// <summary>
        /// The server-wide administrator role key; the POST Edit compares the parsed key against it
        /// to decide whether the administrator checks apply.
        /// </summary>
        private static readonly ResourceRoleKey AdministratorResourceRoleKey =
            new(ResourceKey.Server, ServerRole.Administrator.ServerRoleId);

        public RolesController(
            IUserDatabase userDatabase,
            IUserService userService,
            ServerRoleDatabase serverRoleDatabase,
            IWindowsUserFinder windowsUserFinder,
            Oblatix.CyveTor.Shared.Teams.TeamDatabase teamDatabase,
            ResourceService resourceService,
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            GlobalAppSettings globalAppSettings,
            IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
            TranslationCache translationCache,
            RuntimeContext runtimeContext,
            AdministratorRoleGuard administratorRoleGuard)
        {
            _userDatabase = userDatabase;
            _userService = userService;
            _serverRoleDatabase = serverRoleDatabase;
            _windowsUserFinder = windowsUserFinder;
            _teamDatabase = teamDatabase;
            _resourceService = resourceService;
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _appSettingsSnapshot = appSettingsSnapshot;
            _globalAppSettings = globalAppSettings;
            _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
            _translationCache = translationCache;
            _runtimeContext = runtimeContext;
            _administratorRoleGuard = administratorRoleGuard;
        }

        [Authorize]
        [HttpGet]
        [Route("")]
        public async Task<object> Get(CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Manage);

            var teams = await _teamDatabase.GetAllAsync(cancellationToken);
            // Teams are sorted by name before their keys are built, and that order carries into
            // the role list below.
            var teamResourceKeys = teams.OrderBy(t => t.Name).Select(t => ResourceKey.Team(t.TeamId)).ToArray();
            // Names for every team and for the server come from one call; a key missing from the
            // result later yields a null resource name through GetValueOrDefault.
            var resourceNames = await _resourceService.GetResourceNamesAsync(teamResourceKeys.Concat([ResourceKey.Server]), cancellationToken);

            var settingsSnapshot = _globalAppSettings.GetSnapshot();
            // Only server roles with a display order are listed, and each team adds one
            // ContentReader and one ContentEditor entry. OrderBy is stable, so entries with equal
            // display order keep team-name order; teams named B and A give A reader, B reader.
            var allResourceRoleKeys = ServerRole.All
                .Where(r => r.DisplayOrder is not null)
                .Select(r => new ResourceRoleKey(ResourceKey.Server, r.ServerRoleId))
                .Concat(teamResourceKeys.Select(rk => new ResourceRoleKey(rk, ServerRole.ContentReader.ServerRoleId)))
                .Concat(teamResourceKeys.Select(rk => new ResourceRoleKey(rk, ServerRole.ContentEditor.ServerRoleId)))
                .OrderBy(rrk => ServerRole.Get(rrk.RoleId).DisplayOrder)
                .ToArray();
            var serverRoleMembers = await _serverRoleDatabase.GetServerRoleMembersAsync(cancellationToken);
            var userIds = serverRoleMembers.Select(srm => srm.MemberId).Distinct().ToArray();
            // The user lookup is skipped when no role has members, which leaves an empty
            // dictionary.
            var members = userIds.Length == 0
                ? new Dictionary<int, ServerUser>()
                : (await _userDatabase.GetUsersAsync(cancellationToken, userIds)).ToDictionary(u => u.UserId, u => u);
            // The default is matched on role id alone, so every entry carrying that id is flagged,
            // whatever its resource.
            var defaultRoleId = settingsSnapshot.GetPermissionsDefaultServerRoleId();
            // Members whose user record was not returned are dropped, and a user listed twice
            // under the same key shows once.
            var usernamesByServerRole = serverRoleMembers
                .Where(srm => members.ContainsKey(srm.MemberId))
                .GroupBy(srm => srm.ResourceRoleKey)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(i => i.MemberId).Distinct().Select(id => members[id].DisplayName).ToArray());

            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

            return new RolesModel
            {
                RoleWithUsers = allResourceRoleKeys.Select(r => new RoleModel
                {
                    RoleId = r.Format(),
                    Name = ResourceRoleHelper.GetResourceRoleName(resourceNames.GetValueOrDefault(r.ResourceKey), r.RoleId, translation),
                    Users = usernamesByServerRole.GetValueOrDefault(r) ?? [],
                    IsDefault = r.RoleId == defaultRoleId ? true : null
                }).ToArray()
            };
        }

        [Authorize]
        [HttpGet]
        [Route("edit")]
        public async Task<object> Edit(string roleId, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Manage);
            var resourceRoleKey = ResourceRoleKey.Parse(roleId);
            // Single throws unless the lookup returns exactly one name for the parsed key.
            var resourceName = (await _resourceService.GetResourceNamesAsync([resourceRoleKey.ResourceKey], cancellationToken)).Values.Single();
            var roleName = ResourceRoleHelper.GetResourceRoleName(resourceName, resourceRoleKey.RoleId, await _translationCache.GetTranslationAsync(false, cancellationToken));

            var groupMemberIds = await _serverRoleDatabase.GetServerRoleMembersAsync(resourceRoleKey, cancellationToken);
            var groupMembers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(groupMemberIds), cancellationToken);
            // MultiMethod returns the members as selectable user models and leaves both username
            // lists empty.
            if (_effectiveAuthenticationTypeReader.IsMultiMethod())
                return new SaveRoleGetModel
                {
                    Name = roleName,
                    AllUsers = [],
                    Users = [],
                    SelectedUsers = groupMembers.Select(SelectedUserModel.Create).ToArray()
                };

            var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken);
            return new SaveRoleGetModel
            {
                Name = roleName,
                AllUsers = allUsers.Select(u => u.Username.MustNotBeNull()).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray(),
                Users = groupMembers.Select(u => u.Username.MustNotBeNull()).ToArray()
            };
        }

        [Authorize]
        [HttpPost]
        [Route("edit")]
        public async Task<IActionResult> Edit([FromBody] SaveRolePostModel model)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Manage);

            // On MultiMethod a request that sends only a username text, with no id list, is
            // rejected rather than resolved by name.
            if (_effectiveAuthenticationTypeReader.IsMultiMethod() && model.SelectedUserIds == null && !string.IsNullOrEmpty(model.SelectedUsers))
                throw new ValidationException("A MultiMethod server assigns role members by user id.");

            var resourceRoleKey = ResourceRoleKey.Parse(model.RoleId);
            // The administrator role cannot be saved while the user service reports that users
            // cannot be edited.
            if (resourceRoleKey.Equals(AdministratorResourceRoleKey) && _userService.CanEditUsers == false)
                throw new InvalidOperationException("Cannot edit administrator permissions.");

            int[] userIds;
            // An id list, when present, wins over the username text. Ids are re-read from the
            // database, so only ids it returns are kept.
            if (model.SelectedUserIds != null)
            {
                var selectedUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(model.SelectedUserIds), CancellationToken.None);
                userIds = selectedUsers.Select(u => u.UserId).ToArray();
            }
            else if (string.IsNullOrEmpty(model.SelectedUsers))
                userIds = [];
            else
            {
                // Input is split into lines with blanks dropped. The set ignores case, so "Ann"
                // and "ann" count as one name.
                var parsedUsernames = model.SelectedUsers.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries).Distinct().ToHashSet(StringComparer.OrdinalIgnoreCase);
                var selectedUsers = await GetServerUsersAsync(parsedUsernames, CancellationToken.None);
                userIds = selectedUsers.Select(x => x.UserId).ToArray();
            }
            // This guard runs only for the administrator role and before the write, so a rejected
            // set leaves the stored members unchanged.
            if (resourceRoleKey.Equals(AdministratorResourceRoleKey))
                await _administratorRoleGuard.AssertKeepsOwnAdministratorRoleAsync(userIds, CancellationToken.None);
            // The resolved ids, which may be an empty array, are written as the role's members.
            await _serverRoleDatabase.SetMembersAsync(resourceRoleKey, CancellationToken.None, userIds);
            return Ok();
        }

        private async Task<ServerUser[]> GetServerUsersAsync(IReadOnlySet<string> parsedUsernames, CancellationToken cancellationToken)
        {
            // Existing users are matched through the set's case-insensitive comparer, and users
            // without a username are skipped.
            var existingUsers = (await _userDatabase.GetAllUsersAsync(cancellationToken)).Where(a => a.Username != null && parsedUsernames.Contains(a.Username)).ToArray();
            // Outside Windows authentication, names that match no existing user are silently
            // ignored.
            if (_effectiveAuthenticationTypeReader.Value != "Windows")
                return existingUsers;

            // Names with no existing user, compared case-insensitively, are looked up through the
            // Windows user finder, and names it cannot find are dropped. On a non-Windows OS
            // nothing is looked up.
            IUserSource[] newWindowsUsers =
            [
                .. OperatingSystem.IsWindows()
                    ? parsedUsernames.Except(existingUsers.Select(x => x.Username.MustNotBeNull()).Distinct(), StringComparer.OrdinalIgnoreCase)
                    .Select(_windowsUserFinder.Find)
                    .Where(u => u is not null)
                    : []
            ];

            // The found Windows users are fetched or created in one call, which yields user
            // records with ids for the save.
            var allUsers = await _userService.GetOrCreateUsersAsync([.. newWindowsUsers], CancellationToken.None);
            // Union removes duplicates by the users' default equality before the array is
            // returned.
            return [.. existingUsers.Union(allUsers)];
        }
    }
    /// <summary>
    /// Response of the list action: one entry per role key, in display order.
    /// </summary>
    public class RolesModel
    {
        public RoleModel[] RoleWithUsers { get; set; }
    }

    /// <summary>
    /// Response of the GET Edit action. Under MultiMethod only SelectedUsers carries members and
    /// the username arrays are empty; otherwise SelectedUsers stays null.
    /// </summary>
    public class SaveRoleGetModel
    {
        public string Name { get; set; }
        public string[] AllUsers { get; set; }
        public string[] Users { get; set; }
        public SelectedUserModel[] SelectedUsers { get; set; }
    }
}
