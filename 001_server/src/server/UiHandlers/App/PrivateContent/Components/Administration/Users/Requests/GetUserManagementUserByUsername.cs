/*
 * Returns one user's administration details, found by username, for the user management screen.
 * The handler asserts that the caller may perform a generic edit. It then resolves the user
 * through a user source built from the username. It computes what the current signed-in user may
 * do to that user. It maps the result into a model that the UI can show.
 */
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

[UiRequest(UiRequestAccess.Administration)]
public record GetUserManagementUserByUsernameRequest(string Username) : IRequest<GetUserManagementUserByUsernameResponse>
{
}

/// <summary>
/// User is null when the username is null or empty, or when no user matches it.
/// </summary>
public record GetUserManagementUserByUsernameResponse(UserManagementUserModel? User)
{
}


public class GetUserManagementUserByUsernameRequestHandler : IRequestHandler<GetUserManagementUserByUsernameRequest, GetUserManagementUserByUsernameResponse>
{
	private readonly IUserService _userService;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly IUserAccessor _userAccessor;
	private readonly MailUrlBuilder _mailUrlBuilder;

	public GetUserManagementUserByUsernameRequestHandler(
		IUserService userService,
		IAuthorizationTokenAccessor authorizationTokenAccessor,
		IUserAccessor userAccessor,
		MailUrlBuilder mailUrlBuilder)
	{
		_userService = userService;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_userAccessor = userAccessor;
		_mailUrlBuilder = mailUrlBuilder;
	}

	public async Task<GetUserManagementUserByUsernameResponse> Handle(GetUserManagementUserByUsernameRequest request, CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.Generic.Edit);

		// A null or empty username returns early, before any user source is created or any lookup
		// runs.
		if (string.IsNullOrEmpty(request.Username))
		{
			return new GetUserManagementUserByUsernameResponse(null);
		}

		var source = _userService.CreateUserSource(request.Username);
		var user = await _userService.GetAsync(source, cancellationToken).ConfigureAwait(false);

		if (user == null)
		{
			return new GetUserManagementUserByUsernameResponse(null);
		}

		// The allowed operations depend on both the target user and the current user's id, so the
		// same target can yield different sets for different administrators.
		var allowedOperations = await _userService.GetAllowedOperationsAsync(user, _userAccessor.User.UserId, cancellationToken).ConfigureAwait(false);

		// A null Email becomes an empty string, and each allowed operation is sent as its ToString
		// text.
		return new GetUserManagementUserByUsernameResponse(new UserManagementUserModel(
			UserId: user.UserId,
			Username: user.Username,
			Email: user.Email ?? string.Empty,
			Name: user.Name,
			DisplayName: user.DisplayName,
			ActivationLink: string.IsNullOrEmpty(user.LockSecret)
				? null
				: _mailUrlBuilder.GetSetPasswordUrl(EncryptionHelper.Decrypt(user.LockSecret)),
			ActiveStatus: user.ActiveStatus,
			UserType: user.UserType,
			IsCurrentUser: user.UserId == _userAccessor.User.UserId,
			AllowedOperations: allowedOperations.Select(o => o.ToString()).ToArray()));
	}
}
