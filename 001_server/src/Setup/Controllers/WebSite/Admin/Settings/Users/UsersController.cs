/*
 * Serves the admin user-management endpoints under ui-api/users: listing users, sending account
 * mails and checking the license limit. Both Get endpoints check EditUsers, drop deleted users and
 * pass the rest to CreateUserModelsAsync. That method joins teams, resource names, translations
 * and server role memberships into one view model per user. Users with no explicit server role get
 * an implicit default role. SendActivationMail chooses the mail from the user's password auth
 * method when the user has auth methods, and otherwise from the lock secret and active status.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Mailing.UserAccountMail;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading.Tasks;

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
    /// Optional dependency: the constructor defaults it to null, and OrderAuthMethods then falls
    /// back to OrderByPriority.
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
        // The token is checked for EditUsers before any user data is read.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditUsers);

        // All users are loaded and deleted ones are filtered in memory, so deleted accounts never
        // appear in the list.
        var users = (await _userDatabase.GetAllUsersAsync()).Where(su => su.Deleted == false).ToArray();
        var userViewModels = await CreateUserModelsAsync(users);

        return userViewModels;
    }

    [Authorize]
    [HttpGet("{userId:int}")]
    public async Task<IActionResult> Get(int userId)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditUsers);

        // Deleted users are filtered out here too, so a deleted id gets the same 404 as an unknown
        // one.
        var users = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId))).Where(su => su.Deleted == false).ToArray();

        if (users.Length == 0)
            return new StatusCodeResult(404);

        var userViewModels = await CreateUserModelsAsync(users);

        // Single relies on the id query yielding at most one non-deleted user; a second match
        // would throw instead of returning.
        return new ObjectResult(userViewModels.Single());
    }

    private async Task<UsersHandler_UserModel[]> CreateUserModelsAsync(ServerUser[] users)
    {
        // Permissions are computed relative to the calling user. The lookup by u.UserId below
        // needs an entry for every loaded user.
        var allowedOperationsByUser =
            await _userService.GetAllowedOperationsAsync(users, _userAccessor.User.UserId);

        var teams = await _teamDatabase.GetAllAsync();

        // ToDictionary throws if two teams share a TeamId; the keys also decide which team
        // resources get names later.
        var teamById = teams.ToDictionary(t => t.TeamId);

        // The snapshot and time are read once, so every model is built from the same settings and
        // the same instant.
        var snapshot = _globalAppSettings.GetSnapshot();
        var utcNow = SettingsTimeProvider.Current.GetUtcDateTimeNow();

        // initialize user models
        var viewModelByUserId = users.ToDictionary(
            u => u.UserId, u => UsersHandler_UserModel.Create(u.UserId, u.Username, u.Email, u.Name, u.DisplayName,
                null, u.PrimaryTeamId == null ? null : teamById.GetValueOrDefault(u.PrimaryTeamId.Value)?.Name, u.ActiveStatus, u.UserType,
                OrderAuthMethods(u.AuthMethods, snapshot), u.MailError, _userAccessor.User.UserId, allowedOperationsByUser[u.UserId], utcNow));

        // Teams are visited in name order, so each model's Teams list comes out alphabetical. The
        // Contains check keeps a name from being added twice, for example when two teams share a
        // name.
        foreach (var team in teamById.Values.OrderBy(t => t.Name))
        {
            foreach (var member in team.Members)
            {
                if (viewModelByUserId.TryGetValue(member.UserId, out var viewModel) == false) continue;
                if (viewModel.Teams.Contains(team.Name)) continue;
                viewModel.Teams.Add(team.Name);
            }
        }

        // Names are fetched for every team resource plus the server resource. Role memberships on
        // any other resource are skipped below.
        var resourceNames = await _resourceService.GetResourceNamesAsync(teamById.Keys.Select(ResourceKey.Team).Concat(new[] { ResourceKey.Server }));

        // get the translation
        var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);

        // get server roles
        var serverRoleMembers = await _serverRoleDatabase.GetServerRoleMembersAsync();

        // Every matching membership adds its translated name to Roles. Only server-level
        // memberships also become RoleModels, so team roles show as names only.
        foreach (var srm in serverRoleMembers)
        {
            if (viewModelByUserId.TryGetValue(srm.MemberId, out var viewModel) == false) continue;
            if (resourceNames.TryGetValue(srm.ResourceRoleKey.ResourceKey, out var resourceName) == false) continue;

            var roleName = ResourceRoleHelper.GetResourceRoleName(resourceName, srm.ResourceRoleKey.RoleId, translation);
            viewModel.Roles.Add(roleName);

            if (srm.ResourceRoleKey.ResourceKey == ResourceKey.Server)
            {
                viewModel.RoleModels.Add(new UsersHandler_RoleModel(srm.ResourceRoleKey.RoleId, roleName));
            }
        }

        // The default role applies to any user without a server RoleModel, even one holding team
        // roles.
        var defaultRoleId = snapshot.GetPermissionsDefaultServerRoleId();
        // The translated template has its {roleName} placeholder replaced with the default role's
        // name, built with an empty resource name.
        var defaultRoleName = translation.Mapper["administration.users.defaultRoleName"].Replace("{roleName}", ResourceRoleHelper.GetResourceRoleName(string.Empty, defaultRoleId, translation));

        // set default role
        foreach (var viewModel in viewModelByUserId.Values.Where(u => u.RoleModels.Count == 0))
        {
            // Inserting at index 0 puts the default role first. For example, a user with one team
            // role ends with Roles = [default label, team role] and a single implicit RoleModel.
            viewModel.Roles.Insert(0, defaultRoleName);
            viewModel.RoleModels.Add(new UsersHandler_RoleModel(defaultRoleId, defaultRoleName, IsImplicit: true));
        }

        var userViewModels = viewModelByUserId.Values.ToArray();
        return userViewModels;
    }

    [Authorize]
    [HttpPost("sendActivationMail")]
    public async Task<IActionResult> SendActivationMail(int userId)
    {
        // When users cannot be edited, the endpoint returns an empty ObjectResult before any
        // authorization check.
        if (_userService.CanEditUsers == false)
        {
            return new ObjectResult(null);
        }

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateUsers);

        // A missing email configuration throws, because none of the branches below can send
        // without it.
        if (_globalAppSettings.GetSnapshot().GetEmail() == null)
            throw new SecurityException("Send activation mail was requested but mailing is disabled.");

        ServerUser[] users =
            await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId));

        // An unknown id gives null, skips the auth-method branch and ends in the "not locked"
        // exception below.
        var user = users.SingleOrDefault();

        // Users with auth methods are handled entirely here and never reach the lock-secret path.
        if (user?.AuthMethods != null)
        {
            // Only the first password method is inspected. Without a stored reset secret no mail
            // can carry a link, so the request fails.
            var passwordMethod = user.AuthMethods.FirstOrDefault(m => m.MethodType == "password");
            if (passwordMethod?.PasswordResetSecret is null)
                throw new SecurityException("Send activation mail was requested but no password link is outstanding.");

            var methodSecret = EncryptionHelper.Decrypt(passwordMethod.PasswordResetSecret);

            // A pending activation gets an invitation mail. Any other outstanding link gets a
            // reset mail. Both reuse the decrypted secret.
            if (PasswordLinkRules.IsPendingActivation(passwordMethod))
            {
                await _userAccountMail.SendInvitationMailAsync(
                    user.UserId, passwordMethod.Username, methodSecret, CancellationToken.None);
            }
            else
            {
                // Refresh the reset date so the new mail's link starts from now.
                var refreshedMethod = passwordMethod with
                {
                    PasswordResetDate = SettingsTimeProvider.Current.GetUtcDateTimeNow()
                };

                // Every method of type "password" is replaced with the refreshed copy. The save
                // completes before the mail is sent, so the date stays refreshed even if sending
                // fails.
                await _userDatabase.SaveAsync(user with
                {
                    AuthMethods = new ReadOnlyEquatableList<ServerUserAuthMethod>(
                        user.AuthMethods.Select(m => m.MethodType == "password" ? refreshedMethod : m)),
                    UpdatedUtcTime = SettingsTimeProvider.Current.GetUtcDateTimeNow()
                });

                await _userAccountMail.SendPasswordResetMailForLockedUserAsync(
                    user.UserId, passwordMethod.Username, methodSecret, CancellationToken.None);
            }

            return new StatusCodeResult(200);
        }

        // Without auth methods, the user must hold a lock secret for a mail to be sent.
        if (user?.LockSecret is null)
            throw new SecurityException("Send activation mail was requested but user is not locked.");

        var secret = EncryptionHelper.Decrypt(user.LockSecret);

        // Inactive users get an activation mail and Forced users get a reset mail; any other
        // status throws.
        switch (user.ActiveStatus)
        {
            case UserActiveStatus.Inactive:
                await _userAccountMail.SendActivationMailAsync(
                    user.UserId, user.Username.MustNotBeNull(), secret, CancellationToken.None);
                break;

            case UserActiveStatus.Forced:
                await _userAccountMail.SendPasswordResetMailForLockedUserAsync(
                    user.UserId, user.Username.MustNotBeNull(), secret, CancellationToken.None);
                break;

            default:
                throw new SecurityException("Send activation mail was requested but user has invalid status.");
        }

        return new StatusCodeResult(200);
    }

    [Authorize]
    [HttpGet("isUserCountBelowLicenseLimit")]
    public async Task<ActionResult> IsUserCountBelowLicenseLimit(int userId)
    {
        // Unlike SendActivationMail, this endpoint answers with Forbid when users cannot be
        // edited.
        if (_userService.CanEditUsers == false)
        {
            return Forbid();
        }

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateUsers);

        // The service's answer is returned as JSON unchanged.
        var result = await _userService.IsUserCountBelowLicenseLimitAsync();

        return Json(result);
    }

    // Orders stored methods by priority.
    private IReadOnlyList<ServerUserAuthMethod>? OrderAuthMethods(
        IReadOnlyList<ServerUserAuthMethod>? methods, IGlobalAppSettingsSnapshot snapshot)
    {
        // Null stays null rather than becoming an empty list, so the model can still tell that a
        // user has no method list.
        if (methods is null)
            return null;

        var ordered = new List<ServerUserAuthMethod>();
        // Registry ordering, which can depend on the settings snapshot, is used when the registry
        // is present; otherwise methods are sorted by their own priority.
        ordered.AddRange(_authMethodRegistry?.OrderUserMethods(methods, snapshot)
            ?? methods.OrderByPriority());

        return new ReadOnlyEquatableList<ServerUserAuthMethod>(ordered);
    }
}

public class UsersHandler_GroupModel
{
    public int GroupId { get; set; }
    public string? Title { get; set; }
}

/// <summary>
/// IsImplicit is true only for the default role that CreateUserModelsAsync adds to users without an
/// explicit server role.
/// </summary>
public record UsersHandler_RoleModel(int RoleId, string Name, bool IsImplicit = false);

public record UsersHandler_SignInMethodModel(string MethodType, string? Account, bool PendingActivation,
    bool PendingPasswordReset);
