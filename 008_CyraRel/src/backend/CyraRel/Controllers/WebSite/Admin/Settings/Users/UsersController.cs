/*
 * Serves the admin user API under ui-api/users: listing non-deleted users as display models,
 * resending activation or password-reset mail, and reporting whether the user count is below the
 * license limit. The read endpoints check ReadUserDetails on the request token and then pass the
 * users to CreateUserModelsAsync. That method builds one model per user and then fills in team
 * names and role names from team, resource and server-role data. The mail and license endpoints
 * check CanEditUsers first and then UpdateUserDetails. SendActivationMail picks the mail from the
 * user's password auth method if auth methods exist, and otherwise from LockSecret and
 * ActiveStatus.
 */
using System.Security;
using Oblatix.CyveTor.Server.Mailing.UserAccountMail;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Identifiers;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Security.Password;
using Oblatix.CyveTor.Shared.TimeProviders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Users;

[Route("ui-api/users")]
public class UsersController : Controller
{
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly IUserService _userService;
    private readonly IUserDatabase _userDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IUserAccessor _userAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TranslationCache _translationCache;
    private readonly UserAccountMail _userAccountMail;
    private readonly ResourceService _resourceService;
    /// <summary>
    /// Optional constructor dependency; when it is null, auth methods are ordered with
    /// OrderByPriority instead.
    /// </summary>
    private readonly AuthMethodRegistry? _authMethodRegistry;

    public UsersController(
        ServerRoleDatabase serverRoleDatabase,
        IUserService userService,
        IUserDatabase userDatabase,
        TeamDatabase teamDatabase,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor,
        GlobalAppSettings globalAppSettings,
        TranslationCache translationCache,
        UserAccountMail userAccountMail,
        ResourceService resourceService,
        AuthMethodRegistry? authMethodRegistry = null)
    {
        _serverRoleDatabase = serverRoleDatabase;
        _userService = userService;
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _globalAppSettings = globalAppSettings;
        _translationCache = translationCache;
        _userAccountMail = userAccountMail;
        _resourceService = resourceService;
        _authMethodRegistry = authMethodRegistry;
    }

    [Authorize]
    [HttpGet("")]
    public async Task<object> Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ReadUserDetails);

        // All users are loaded and deleted ones are filtered out in memory.
        var users = (await _userDatabase.GetAllUsersAsync()).Where(a => !a.Deleted).ToArray();
        var models = await CreateUserModelsAsync(users);
        return models;
    }

    [Authorize]
    [HttpGet("{userId:int}")]
    public async Task<IActionResult> Get(
        int userId)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ReadUserDetails);
        // An unknown id and a deleted user both leave the array empty and so both return 404.
        var users = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId))).Where(a => !a.Deleted).ToArray();
        if (users.Length == 0)
        {
            return new StatusCodeResult(404);
        }
        var models = await CreateUserModelsAsync(users);
        // The query asks for one id, so one model is expected; Single throws if there are more.
        return new ObjectResult(models.Single());
    }

    private async Task<UsersHandler_UserModel[]> CreateUserModelsAsync(ServerUser[] users)
    {
        // Looked up below by each user's UserId; the indexer throws if a user has no entry.
        var allowedOperationsByUser = await _userService.GetAllowedOperationsAsync(users, _userAccessor.User.UserId);
        var teams = (await _teamDatabase.GetAllAsync()).ToDictionary(a => a.TeamId);
        var snapshot = _globalAppSettings.GetSnapshot();
        var utcNow = SettingsTimeProvider.Current.GetUtcDateTimeNow();
        // Keyed by UserId, so ToDictionary throws on duplicate ids; a PrimaryTeamId with no
        // matching team gives a null team name.
        var modelsByUserId = users.ToDictionary(
            a => a.UserId,
            a => UsersHandler_UserModel.Create(
                userId: a.UserId,
                username: a.Username,
                email: a.Email,
                name: a.Name,
                displayName: a.DisplayName,
                primaryTeam: null,
                primaryTeamName: !a.PrimaryTeamId.HasValue ? null : teams.GetValueOrDefault(a.PrimaryTeamId.Value)?.Name,
                activeStatus: a.ActiveStatus,
                userType: a.UserType,
                authMethods: OrderAuthMethodsForApi(a.AuthMethods),
                mailError: a.MailError,
                signedInUserId: _userAccessor.User.UserId,
                allowedOperations: allowedOperationsByUser[a.UserId],
                utcNow: utcNow));
        // Teams are visited in name order, so each model's Teams list ends up alphabetical; the
        // Contains check stops a team name from being added twice, even when two teams share a
        // name.
        foreach (var team in teams.Values.OrderBy(a => a.Name))
        {
            foreach (var item in team.Members)
            {
                if (modelsByUserId.TryGetValue(item.UserId, out var model) && !model.Teams.Contains(team.Name))
                {
                    model.Teams.Add(team.Name);
                }
            }
        }

        // Local function that uses the snapshot captured above and copies the ordered methods into
        // a new list.
        IReadOnlyList<ServerUserAuthMethod>? OrderAuthMethodsForApi(IReadOnlyList<ServerUserAuthMethod>? authMethods)
        {
            if (authMethods is null)
            {
                return null;
            }

            var ordered = new List<ServerUserAuthMethod>();
            ordered.AddRange(_authMethodRegistry?.OrderUserMethods(authMethods, snapshot)
                                ?? authMethods.OrderByPriority());
            return ordered.AsReadOnlyList();
        }

        // Names for every team resource plus the server resource, keyed by ResourceKey and used
        // below to label role memberships.
        var resourceNames = await _resourceService.GetResourceNamesAsync(
            teams.Keys.Select(ResourceKey.Team).
                Concat(new[] {ResourceKey.Server}.AsEnumerable()));
        var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);

        var serverRoleMembers = await _serverRoleDatabase.GetServerRoleMembersAsync();
        foreach (var member in serverRoleMembers)
        {
            // Memberships are skipped when the member is not in this batch of users or the
            // resource has no name.
            if (modelsByUserId.TryGetValue(member.MemberId, out var userModel)
                && resourceNames.TryGetValue(member.ResourceRoleKey.ResourceKey, out var resourceName))
            {
                var roleName = ResourceRoleHelper.GetResourceRoleName(
                    resourceName,
                    member.ResourceRoleKey.RoleId,
                    translation);

                userModel.Roles.Add(roleName);
                // Only server-level roles become RoleModels; team roles appear only as text in
                // Roles.
                if (member.ResourceRoleKey.ResourceKey == ResourceKey.Server)
                {
                    userModel.RoleModels.Add(new UsersHandler_RoleModel(member.ResourceRoleKey.RoleId, roleName, false));
                }
            }
        }

        // Users without a server role get the default role: its name goes first in Roles and its
        // model is flagged true; e.g. a user with only a team role gets Roles [default, teamRole].
        var defaultServerRoleId = snapshot.GetPermissionsDefaultServerRoleId();
        // The {roleName} placeholder is filled with the default role's name, resolved with an
        // empty resource name.
        var defaultRoleName = translation.Mapper["administration.users.defaultRoleName"]
            .Replace("{roleName}", ResourceRoleHelper.GetResourceRoleName(string.Empty, defaultServerRoleId, translation));
        foreach (var userModel in modelsByUserId.Values.Where(a => a.RoleModels.Count == 0))
        {
            userModel.Roles.Insert(0, defaultRoleName);
            userModel.RoleModels.Add(new UsersHandler_RoleModel(defaultServerRoleId, defaultRoleName, true));
        }

        var models = modelsByUserId.Values.ToArray();
        return models;
    }

    [Authorize]
    [HttpPost("sendActivationMail")]
    public async Task<IActionResult> SendActivationMail(int userId)
    {
        // When users can't be edited, this returns a null-valued result before any token check.
        if (!_userService.CanEditUsers)
        {
            return new ObjectResult(null);
        }

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.UpdateUserDetails);

        // Without email settings the request throws instead of sending.
        if (_globalAppSettings.GetSnapshot().GetEmail() is null)
        {
            throw new SecurityException("Send activation mail was requested but mailing is disabled.");
        }

        // An unknown id gives a null user, which skips the auth-method branch and then throws at
        // the LockSecret check.
        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId))).SingleOrDefault();

        // Password users use AuthMethods[password].PasswordResetSecret.
        // Users without auth methods use LockSecret.
        if (user?.AuthMethods is not null)
        {
            // Only the first method of type "password" is used; without one, or without an
            // outstanding reset secret, the request throws.
            var passwordMethod = user.AuthMethods.FirstOrDefault(a => a.MethodType == "password");
            if (passwordMethod?.PasswordResetSecret is null)
            {
                throw new SecurityException("Send activation mail was requested but no password link is outstanding.");
            }
            // The mail receives the SHA-256 hex of the secret, not the secret itself.
            var methodSecret = passwordMethod.PasswordResetSecret.ToSha256Hex();

            // A password link that is still pending activation resends the invitation; any other
            // link gets its reset date refreshed and saved before the reset mail goes out.
            if (PasswordLinkRules.IsPendingActivation(passwordMethod))
            {
                await _userAccountMail.SendInvitationMailAsync(
                    user.UserId,
                    passwordMethod.Username,
                    methodSecret);
            }
            else
            {
                // Copies the method with a new PasswordResetDate; the original record is left
                // unchanged.
                var refreshedMethod = passwordMethod with
                {
                    PasswordResetDate = SettingsTimeProvider.Current.GetUtcDateTimeNow(),
                };
                // Every password-type method is replaced with the refreshed copy and all other
                // methods are kept as they are.
                await _userDatabase.SaveAsync(user with
                {
                    AuthMethods = new ReadOnlyEquatableList<ServerUserAuthMethod>(user.AuthMethods.Select(a => a.MethodType == "password"
                        ? refreshedMethod
                        : a)),
                    UpdatedUtcTime = SettingsTimeProvider.Current.GetUtcDateTimeNow(),
                });

                await _userAccountMail.SendPasswordResetMailForLockedUserAsync(
                    user.UserId,
                    passwordMethod.Username,
                    methodSecret);
            }
            return new StatusCodeResult(200);
        }

        // Reached only by users without auth methods, who must hold a LockSecret.
        if (user?.LockSecret is null)
        {
            throw new SecurityException("Send activation mail was requested but user is not locked.");
        }

        var secretHash = user.LockSecret.ToSha256Hex();

        // Only PendingActivation and PasswordResetNeeded send mail; any other status throws.
        switch (user.ActiveStatus)
        {
            case UserActiveStatus.PendingActivation:
                await _userAccountMail.SendActivationMailAsync(user.UserId, user.Username.MustNotBeNull(), secretHash);
                break;
            case UserActiveStatus.PasswordResetNeeded:
                await _userAccountMail.SendPasswordResetMailForLockedUserAsync(user.UserId, user.Username.MustNotBeNull(), secretHash);
                break;
            default:
                throw new SecurityException("Send activation mail was requested but user has invalid status.");
        }

        return new StatusCodeResult(200);
    }

    [Authorize]
    [HttpGet("isUserCountBelowLicenseLimit")]
    public async Task<ActionResult> IsUserCountBelowLicenseLimit(
        int userId)
    {
        // Returns Forbid before the token check when users can't be edited.
        if (!_userService.CanEditUsers)
        {
            return Forbid();
        }

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.UpdateUserDetails);

        var result = await _userService.IsUserCountBelowLicenseLimitAsync();
        return Json(result);
    }
}
