/*
 * Creates a password sign-in user on behalf of an administrator and returns that user's management
 * view with a set-password link. Handle checks edit rights, required names, that the effective
 * authentication type allows passwords, the role IDs, the teams and the license limit, all before
 * anything is saved. It then creates the user through one of two private paths, chosen by whether
 * the type is "MultiMethod" or "CyveTor". Each path produces a fresh activation secret. Roles and
 * teams are attached afterwards because they need the saved user's ID, and the secret ends up in
 * the returned link.
 */
using System.Security;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

public class AddPasswordUserRequestHandler : IRequestHandler<AddPasswordUserRequest, AddPasswordUserResponse>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly AuthMethodRegistry _authMethodRegistry;
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly IUserService _userService;
    private readonly IUserDatabase _userDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserAccessor _userAccessor;
    private readonly MailUrlBuilder _mailUrlBuilder;

    public AddPasswordUserRequestHandler(
        GlobalAppSettings appSettings,
        AuthMethodRegistry authMethodRegistry,
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
        ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase,
        IUserService userService,
        IUserDatabase userDatabase,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        TokenGenerator tokenGenerator,
        IUserAccessor userAccessor,
        MailUrlBuilder mailUrlBuilder)
    {
        _appSettings = appSettings;
        _authMethodRegistry = authMethodRegistry;
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _userService = userService;
        _userDatabase = userDatabase;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _tokenGenerator = tokenGenerator;
        _userAccessor = userAccessor;
        _mailUrlBuilder = mailUrlBuilder;
    }

    public async Task<AddPasswordUserResponse> Handle(AddPasswordUserRequest request, CancellationToken cancellationToken)
    {
        // There are two separate gates: the user service's edit-users flag and the request token's
        // Edit authorization. Failing either one throws before any input is read.
        if (!_userService.CanEditUsers)
        {
            throw new SecurityException("User is not authorized to edit users.");
        }
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Edit);
        // Empty strings are rejected the same as null, both as ArgumentNullException naming the
        // property.
        if (string.IsNullOrEmpty(request.Username))
            throw new ArgumentNullException(nameof(request.Username));
        if (string.IsNullOrEmpty(request.DisplayName))
            throw new ArgumentNullException(nameof(request.DisplayName));

        var effectiveAuthType = _effectiveAuthenticationTypeReader.Value;
        // Only these two authentication types support password sign-in, so any other value ends
        // the request here.
        if (effectiveAuthType != "MultiMethod" && effectiveAuthType != "CyveTor")
            throw new InvalidOperationException("The server does not use password sign-in.");
        var isMultiMethod = effectiveAuthType == "MultiMethod";

        // Under MultiMethod the password method must also be offered by the current settings
        // snapshot. The CyveTor type skips this check.
        if (isMultiMethod && !_authMethodRegistry.IsOffered("password", _appSettings.GetSnapshot(null, false)))
            throw new ArgumentValidationException("The sign-in method 'password' is not enabled.");

        // The username is the identifier for the "password" method, and the typed result becomes
        // the email in either creation path.
        var email = AuthMethodFactory.GetTypedIdentifier("password", null, request.Username);

        // Only roles with a DisplayOrder count as assignable. An empty RoleIds passes, since All
        // is true for an empty sequence, and the user then gets no server roles.
        var validRoleIds = ServerRole.All.Where(a => a.DisplayOrder.HasValue).Select(a => a.ServerRoleId).ToHashSet();
        if (!request.RoleIds.All(a => validRoleIds.Contains(a)))
            throw new ArgumentValidationException("Invalid role ID(s): " + string.Join(", ", request.RoleIds));

        // Teams are validated before creation, and the validated list is reused for assignment
        // once the user exists.
        var teams = await AddUserTeamsHelper.GetValidatedTeamsAsync(_teamDatabase, request.TeamIds, request.PrimaryTeamId, cancellationToken).ConfigureAwait(false);

        // The license check comes right before creation, so it reflects the user count just before
        // the new user is added.
        var canAdd = await _userService.IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        if (!canAdd)
            throw new ArgumentValidationException("All available licenses are already in use.", UserErrorCodes.LicenseLimitReached);

        ServerUser user;
        string activationSecret;
        if (isMultiMethod)
        {
            (user, activationSecret) = await CreateMultiMethodUserAsync(email, request.DisplayName, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            (user, activationSecret) = await CreateLegacyUserAsync(email, request.DisplayName, cancellationToken).ConfigureAwait(false);
        }

        // Each role is added in its own call, keyed to the server resource.
        foreach (var roleId in request.RoleIds)
        {
            await _serverRoleDatabase.AddMembersAsync(new ResourceRoleKey(ResourceKey.Server, roleId), cancellationToken, user.UserId).ConfigureAwait(false);
        }

        await AddUserTeamsHelper.AssignAsync(_teamDatabase, _userService, teams, request.PrimaryTeamId, user.UserId, cancellationToken).ConfigureAwait(false);

        // Allowed operations are those the signed-in administrator may perform on the new user.
        // That administrator's ID is also compared below to set the self flag.
        var allowedOps = await _userService.GetAllowedOperationsAsync(user, _userAccessor.User.UserId, cancellationToken).ConfigureAwait(false);
        // A null email becomes an empty string. The activation secret leaves this handler only
        // inside the set-password URL.
        return new AddPasswordUserResponse(new UserManagementUserModel(
            user.UserId,
            user.Username,
            user.Email ?? string.Empty,
            user.Name,
            user.DisplayName,
            _mailUrlBuilder.GetSetPasswordUrl(activationSecret),
            user.ActiveStatus,
            user.UserType,
            user.UserId == _userAccessor.User.UserId,
            allowedOps.Select(a => a.ToString()).ToArray()));
    }

    /// <summary>
    /// The secret is generated here, but only its hash goes into the password invitation. The plain
    /// value is returned so the caller can build the link.
    /// </summary>
    private async Task<(ServerUser user, string activationSecret)> CreateMultiMethodUserAsync(string email, string displayName, CancellationToken cancellationToken)
    {
        var activationSecret = _tokenGenerator.Generate();
        var prepareData = AuthMethodFactory.CreatePasswordInvitation(email, TokenHasher.Hash(activationSecret));
        var user = ServerUser.CreateNewMultiMethod(displayName, prepareData, prepareData.Email, null, "password", 0);
        // Later steps read UserId from the instance that SaveAsync returns, so the reassignment is
        // needed.
        user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
        return (user, activationSecret);
    }

    /// <summary>
    /// The plain secret is handed to the user service when building the user source, and the
    /// service then creates and returns the user.
    /// </summary>
    private async Task<(ServerUser user, string activationSecret)> CreateLegacyUserAsync(string email, string displayName, CancellationToken cancellationToken)
    {
        var activationSecret = _tokenGenerator.Generate();
        var userSection = _userService.CreateUserSource(email, displayName, null, null, null, activationSecret, null);
        var user = await _userService.CreateUserAsync(userSection, cancellationToken).ConfigureAwait(false);
        return (user, activationSecret);
    }
}
