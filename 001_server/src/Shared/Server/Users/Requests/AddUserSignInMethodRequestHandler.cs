/*
 * Adds one sign-in method to an existing user of the multi-method system. The handler rejects
 * unknown or disabled method types, legacy users and duplicate types. It then builds either a
 * password invitation with a fresh secret or a method linked to a directory account, and appends
 * it to the user's methods. Password users are saved directly. Directory methods are saved through
 * the directory profile sync service, together with the verdict from linking. Only the password
 * path returns an invitation link.
 */
using System.Security;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

public class AddUserSignInMethodRequestHandler : IRequestHandler<AddUserSignInMethodRequest, AddUserSignInMethodResponse>
{
	private readonly GlobalAppSettings _appSettings;
	private readonly AuthMethodRegistry _authMethodRegistry;
	private readonly IUserService _userService;
	private readonly IUserDatabase _userDatabase;
	private readonly TokenGenerator _tokenGenerator;
	private readonly MailUrlBuilder _mailUrlBuilder;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly DirectoryProfileSyncService _directoryProfileSyncService;
	private readonly TimeProvider _timeProvider;
	private readonly ILogger<AddUserSignInMethodRequestHandler> _logger;

	public AddUserSignInMethodRequestHandler(
		GlobalAppSettings appSettings,
		AuthMethodRegistry authMethodRegistry,
		IUserService userService,
		IUserDatabase userDatabase,
		TokenGenerator tokenGenerator,
		MailUrlBuilder mailUrlBuilder,
		IAuthorizationTokenAccessor authorizationTokenAccessor,
		DirectoryProfileSyncService directoryProfileSyncService,
		TimeProvider timeProvider,
		ILogger<AddUserSignInMethodRequestHandler> logger)
	{
		_appSettings = appSettings;
		_authMethodRegistry = authMethodRegistry;
		_userService = userService;
		_userDatabase = userDatabase;
		_tokenGenerator = tokenGenerator;
		_mailUrlBuilder = mailUrlBuilder;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_directoryProfileSyncService = directoryProfileSyncService;
		_timeProvider = timeProvider;
		_logger = logger;
	}

	public async Task<AddUserSignInMethodResponse> Handle(
		AddUserSignInMethodRequest request,
		CancellationToken cancellationToken)
	{
		if (!_userService.CanEditUsers)
		{
			throw new SecurityException("User is not authorized to edit users.");
		}

		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.ServerWrite);

		var user = await _userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false)
		           ?? throw new OperationValidationException($"User with ID {request.UserId} not found.");

		// A type with no provider is an invalid operation. A known type that is switched off in
		// settings is a validation error.
		if (_authMethodRegistry.FindProvider(request.MethodType) is null)
		{
			throw new InvalidOperationException($"Unsupported sign-in method '{request.MethodType}'.");
		}

		if (!_authMethodRegistry.IsOffered(request.MethodType, _appSettings.GetSnapshot()))
		{
			throw new ArgumentValidationException($"The sign-in method '{request.MethodType}' is not enabled.");
		}

		// A null AuthMethods list marks a user of the legacy sign-in system.
		if (user.AuthMethods is null)
		{
			throw new ArgumentValidationException(
				"Sign-in methods can only be added to users of the new sign-in system.");
		}

		// A user may hold at most one method of each type, so adding "password" twice fails.
		if (user.AuthMethods.Any(m => m.MethodType == request.MethodType))
		{
			throw new ArgumentValidationException($"The user already signs in with '{request.MethodType}'.");
		}

		var identifier = AuthMethodFactory.GetTypedIdentifier(request.MethodType, request.Username, request.Email);

		// Only password methods get a secret. For any other type it stays null, and that later
		// makes the response link null.
		string? invitationSecret = request.MethodType == "password"
			? _tokenGenerator.Generate()
			: null;

		var (method, verdict) = await CreateMethodAsync(
				request.MethodType,
				identifier,
				invitationSecret,
				cancellationToken)
			.ConfigureAwait(false);

		// The with-expression builds a new user record with the extra method and a fresh update
		// time. Nothing is persisted until the save below.
		user = user with
		{
			AuthMethods = new ReadOnlyEquatableList<ServerUserAuthMethod>(user.AuthMethods.Append(method)),
			UpdatedUtcTime = _timeProvider.GetUtcDateTimeNow()
		};
		// The email rule is applied after the method is appended, so it sees the full new list.
		// Its returned user is the one that gets saved.
		user = await ProfileEmailRules.FollowOnlyPasswordMethodAsync(_userDatabase, user, cancellationToken)
			.ConfigureAwait(false);

		if (request.MethodType == "password")
		{
			await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
		}
		else
		{
			// The null-forgiving verdict relies on the directory path of CreateMethodAsync
			// supplying one.
			await _directoryProfileSyncService.SaveDirectorySelectionAsync(user, method, verdict!, cancellationToken)
				.ConfigureAwait(false);
		}

		return new AddUserSignInMethodResponse(
			invitationSecret is null ? null : _mailUrlBuilder.GetSetPasswordUrl(invitationSecret));
	}

	private async Task<(ServerUserAuthMethod method, DirectoryAccountVerdict? verdict)> CreateMethodAsync(
		string methodType,
		string identifier,
		string? invitationSecret,
		CancellationToken cancellationToken)
	{
		// The password method is stored as an invitation holding the encrypted secret. No verdict
		// applies to it.
		if (methodType == "password")
		{
			var method = AuthMethodFactory.CreatePasswordInvitation(
				identifier,
				EncryptionHelper.Encrypt(invitationSecret!));
			return (method, null);
		}

		// A directory sign-in method has no invitation: it's linked to the directory account straight away.
		var linked = await AuthMethodFactory.CreateLinkedAsync(
				_authMethodRegistry.GetDirectoryProvider(methodType),
				identifier,
				_logger,
				cancellationToken)
			.ConfigureAwait(false);
		// CreateLinkedAsync's result is returned as-is, so it supplies the method and the verdict
		// that Handle later passes to the directory save.
		return linked;
	}
}
