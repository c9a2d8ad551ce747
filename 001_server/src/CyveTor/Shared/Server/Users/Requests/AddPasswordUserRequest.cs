/*
 * Creates a user who signs in with a password, and returns the user's details with a link for
 * setting the password. Before creating anything, it checks the caller's edit rights and the
 * ServerWrite operation. It also checks that both names are present, that the server's effective
 * authentication type allows password entry, and that the role IDs, teams and license limit are
 * valid. It then creates the user on one of two paths, multi-method or legacy. Each path returns
 * the plain secret behind the link. Roles and teams are assigned only once the saved user has an
 * ID.
 */
using System.Security;
using System.Security.Claims;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

public class AddPasswordUserRequestHandler : IRequestHandler<
	AddPasswordUserRequest,
	AddPasswordUserResponse>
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

	public async Task<AddPasswordUserResponse> Handle(
		AddPasswordUserRequest request,
		CancellationToken cancellationToken)
	{
		if (!_userService.CanEditUsers)
		{
			throw new SecurityException("User is not authorized to edit users.");
		}

		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.ServerWrite);

		if (string.IsNullOrEmpty(request.Username))
		{
			throw new ArgumentNullException(nameof(request.Username));
		}

		if (string.IsNullOrEmpty(request.DisplayName))
		{
			throw new ArgumentNullException(nameof(request.DisplayName));
		}

		var authenticationType = _effectiveAuthenticationTypeReader.Value;
		// Only these two authentication types allow entering a password user directly. Any other
		// value is rejected.
		var effectiveDirectEntry = authenticationType is "MultiMethod" or "CyveTor";
		if (!effectiveDirectEntry)
		{
			throw new InvalidOperationException("The server does not use password sign-in.");
		}

		// Under MultiMethod the password method must also be offered by the current settings
		// snapshot. The plain "CyveTor" type skips this check.
		var isMultiMethod = authenticationType == "MultiMethod";
		if (isMultiMethod && !_authMethodRegistry.IsOffered(
				"password",
				_appSettings.GetSnapshot()))
		{
			throw new ArgumentValidationException(
				"The sign-in method 'password' is not enabled.");
		}

		// The request's Username goes in the slot where the sign-in method handler passes the
		// request's Email, and the username slot is null.
		var email = AuthMethodFactory.GetTypedIdentifier("password", null, request.Username);

		// Roles whose DisplayOrder is null are excluded from the valid set, so they can't be
		// assigned through this request.
		var validRoleIds = ServerRole.All
			.Where(r => r.DisplayOrder is not null)
			.Select(r => r.ServerRoleId)
			.ToHashSet();
		// An empty RoleIds array passes, because All is true on an empty sequence. If any ID is
		// invalid, the message lists every requested ID, not just the bad ones.
		if (!request.RoleIds.All(id => validRoleIds.Contains(id)))
		{
			throw new ArgumentValidationException(
				"Invalid role ID(s): " + string.Join(", ", request.RoleIds));
		}

		var teams = await AddUserTeamsHelper.GetValidatedTeamsAsync(
				_teamDatabase,
				request.TeamIds,
				request.PrimaryTeamId,
				cancellationToken)
			.ConfigureAwait(false);

		// The license check runs after validation and before creation, so a full license pool
		// leaves nothing half-created.
		var isUserCountBelowLimit = await _userService.IsUserCountBelowLicenseLimitAsync(cancellationToken)
			.ConfigureAwait(false);
		if (!isUserCountBelowLimit)
		{
			throw new ArgumentValidationException(
				"All available licenses are already in use.",
				UserErrorCodes.LicenseLimitReached);
		}

		// Both branches return the saved user and the plain secret. Only an encrypted form of the
		// secret is stored on the user's side.
		var (user, activationSecret) = isMultiMethod
			? await CreateMultiMethodUserAsync(email, request.DisplayName, cancellationToken)
				.ConfigureAwait(false)
			: await CreateLegacyUserAsync(email, request.DisplayName, cancellationToken)
				.ConfigureAwait(false);

		// Each role is added separately, after creation, because it needs the new user's UserId.
		foreach (var roleId in request.RoleIds)
		{
			await _serverRoleDatabase.AddMembersAsync(
					new ResourceRoleKey(ResourceKey.Server, roleId),
					cancellationToken,
					user.UserId)
				.ConfigureAwait(false);
		}

		await AddUserTeamsHelper.AssignAsync(
				_teamDatabase,
				_userService,
				teams,
				request.PrimaryTeamId,
				user.UserId,
				cancellationToken)
			.ConfigureAwait(false);

		// The operations are worked out for the new user as seen by the calling user.
		var allowedOperations = await _userService.GetAllowedOperationsAsync(
				user,
				_userAccessor.User.UserId,
				cancellationToken)
			.ConfigureAwait(false);

		// A null Email becomes an empty string. The IsCurrentUser-style flag compares the new ID
		// with the caller's ID.
		return new AddPasswordUserResponse(
			new(
				user.UserId,
				user.Username,
				user.Email ?? string.Empty,
				user.Name,
				user.DisplayName,
				_mailUrlBuilder.GetSetPasswordUrl(activationSecret),
				user.ActiveStatus,
				user.UserType,
				user.UserId == _userAccessor.User.UserId,
				allowedOperations.Select(op => op.ToString()).ToArray()));
	}

	/// <summary>
	/// Stores only the encrypted invitation secret on the password method, and hands the plain
	/// secret back for the set-password link.
	/// </summary>
	private async Task<(ServerUser user, string activationSecret)> CreateMultiMethodUserAsync(
		string email,
		string displayName,
		CancellationToken cancellationToken)
	{
		var invitationSecret = _tokenGenerator.Generate();
		var method = AuthMethodFactory.CreatePasswordInvitation(
			email,
			EncryptionHelper.Encrypt(invitationSecret));

		var user = ServerUser.CreateNewMultiMethod(
			displayName,
			method,
			method.Email!,
			null,
			"password");
		// The value returned by SaveAsync replaces the local user, so the UserId used for roles
		// and teams comes from the save.
		user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);

		return (user, invitationSecret);
	}

	/// <summary>
	/// The legacy path passes the generated secret to CreateUserSource, and the same plain value is
	/// returned for the link.
	/// </summary>
	private async Task<(ServerUser user, string activationSecret)> CreateLegacyUserAsync(
		string email,
		string displayName,
		CancellationToken cancellationToken)
	{
		var lockSecret = _tokenGenerator.Generate();
		var source = _userService.CreateUserSource(email, displayName, null, null, null, lockSecret);

		var user = await _userService.CreateUserAsync(source, cancellationToken).ConfigureAwait(false);

		return (user, lockSecret);
	}
}
