/*
 * Handles a signed-in user's change-password request, picking one of two password models by the
 * effective authentication type. Each path first confirms a cookie session. It then checks the new
 * password against its confirmation and the policy, and checks the old password. If either check
 * fails, nothing is saved and the response reports both outcomes. On success the legacy path saves
 * a rebuilt user with two fresh tokens and re-issues the cookie. The multi-method path stores a
 * new hash on the user, saves it through the revocation helper, clears the attempt count and signs
 * in again.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Password;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;
using Oblatix.CyveTor.Server.PasswordPolicy;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.UiHandlers.App.Authentication;

/// <summary>
/// Changes the current user's password while the browser stays signed in.
///
/// Two authentication models are supported:
///
/// - CyveTor: the password hash is stored on the user itself.
/// - MultiMethod: the password is a linked sign-in method.
/// </summary>
public class ChangePasswordRequestHandler : IRequestHandler<ChangePasswordRequest, ChangePasswordResponse>
{
	private readonly AccountControllerService _accountControllerService;
	private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
	private readonly AuthMethodRevocationHelper _authMethodRevocationHelper;
	private readonly IHttpContextAccessor _httpContextAccessor;
	private readonly ILogger<ChangePasswordRequestHandler> _logger;
	private readonly PasswordSignInAttemptLimiter _attemptLimiter;
	private readonly PasswordHasher _passwordHasher;
	private readonly PasswordValidator _passwordValidator;
	private readonly IMultiMethodSignInService _signInService;
	private readonly TimeProvider _timeProvider;
	private readonly TokenGenerator _tokenGenerator;
	private readonly IUserAccessor _userAccessor;
	private readonly IUserDatabase _userDatabase;
	private readonly IUserService _userService;

	public ChangePasswordRequestHandler(
		AccountControllerService accountControllerService,
		IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
		AuthMethodRevocationHelper authMethodRevocationHelper,
		IHttpContextAccessor httpContextAccessor,
		ILogger<ChangePasswordRequestHandler> logger,
		PasswordSignInAttemptLimiter attemptLimiter,
		PasswordHasher passwordHasher,
		PasswordValidator passwordValidator,
		IMultiMethodSignInService signInService,
		TimeProvider timeProvider,
		TokenGenerator tokenGenerator,
		IUserAccessor userAccessor,
		IUserDatabase userDatabase,
		IUserService userService
	)
	{
		_accountControllerService = accountControllerService;
		_effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
		_authMethodRevocationHelper = authMethodRevocationHelper;
		_httpContextAccessor = httpContextAccessor;
		_logger = logger;
		_attemptLimiter = attemptLimiter;
		_passwordHasher = passwordHasher;
		_passwordValidator = passwordValidator;
		_signInService = signInService;
		_timeProvider = timeProvider;
		_tokenGenerator = tokenGenerator;
		_userAccessor = userAccessor;
		_userDatabase = userDatabase;
		_userService = userService;
	}

	public Task<ChangePasswordResponse> Handle(
		ChangePasswordRequest request,
		CancellationToken cancellationToken
	)
	{
		// The type is read on each request. Any value other than the two known names raises
		// NotFoundException, the same error used for every unauthenticated case below.
		return _effectiveAuthenticationTypeReader.Value switch
		{
			"CyveTor"
				=> ChangeLegacyPasswordAsync(request),

			"MultiMethod"
				=> ChangeMultiMethodPasswordAsync(request, cancellationToken),

			_ => throw CreateNotFoundException()
		};
	}

	/// <summary>
	/// The classic password model, where the hash sits directly on the user.
	/// </summary>
	private async Task<ChangePasswordResponse> ChangeLegacyPasswordAsync(ChangePasswordRequest request)
	{
		// The session's properties are kept so the re-issued cookie can keep the same persistence
		// setting.
		var session = await HttpContext.AuthenticateAsync(ServerAuthenticationSchemes.Cookies)
			.ConfigureAwait(false);

		if (!session.Succeeded)
		{
			throw CreateNotFoundException();
		}

		var user = _userAccessor.User;
		var userName = user.Username.MustNotBeNull(nameof(user.Username));

		// Validation runs before the old-password check, so a single response can report both
		// results.
		var (passwordIsValid, passwordError) = ValidateNewPassword(request, userName);

		// A verification result of 0 counts as incorrect and any other value as correct. A null
		// old password is verified as an empty string.
		var oldPasswordResult = _passwordHasher.VerifyHashedPassword(
			user.Password.MustNotBeNull(nameof(user.Password)),
			request.OldPassword ?? ""
		) == 0
			? OldPasswordResultModel.Incorrect
			: OldPasswordResultModel.Correct;

		// For example, a correct old password with a mismatched confirmation returns (Correct,
		// false, "Passwords do not match.") and changes nothing.
		if (oldPasswordResult != OldPasswordResultModel.Correct || !passwordIsValid)
		{
			return new ChangePasswordResponse(oldPasswordResult, passwordIsValid, passwordError);
		}

		// CancellationToken.None is passed, so the request's cancellation is not forwarded to the
		// update. The rebuilt user gets two newly generated tokens.
		var updatedUser = await _userService.ResetPasswordHardAsync(
			new CyveTorUser(
				userName,
				user.DisplayName,
				request.Password.MustNotBeNull(nameof(request.Password)),
				_tokenGenerator.Generate(),
				_tokenGenerator.Generate()
			),
			CancellationToken.None
		).ConfigureAwait(false);

		// If the update returns null, no cookie is issued, but the response below still reports
		// success.
		if (updatedUser != null)
		{
			// Re-issue the cookie for the updated user, keeping the session's persistence.
			await _accountControllerService.SignInAsync(
				session.Properties.MustNotBeNull(
					nameof(session.Properties)
				).IsPersistent,
				updatedUser.UserKey,
				updatedUser.DisplayName,
				updatedUser.CookieSecret.ToHex(),
				false
			).ConfigureAwait(false);
		}

		return new ChangePasswordResponse(
			OldPasswordResultModel.Correct,
			true,
			""
		);
	}

	/// <summary>
	/// The multi-method model, where the password is just one more sign-in method.
	///
	/// Only a cookie session signed in with a password method counts; requests carrying a bearer
	/// token are rejected.
	/// </summary>
	private async Task<ChangePasswordResponse> ChangeMultiMethodPasswordAsync(
		ChangePasswordRequest request,
		CancellationToken cancellationToken
	)
	{
		// Any request carrying a bearer token is refused before cookie authentication is tried.
		if (HttpContext.Request.GetBearerToken() != null)
		{
			throw CreateNotFoundException();
		}

		var session = await HttpContext.AuthenticateAsync(
			"MultiMethodCookies"
		).ConfigureAwait(false);

		// A valid session is not enough on its own. The method used to sign in must have type
		// "password".
		if (!session.Succeeded
			|| _userAccessor.SignedInAuthMethod is not { MethodType: "password" })
		{
			throw CreateNotFoundException();
		}

		var signedInExternalKey = _userAccessor.SignedInAuthMethod.ExternalKey;

		// The user is reloaded from the database, so the bound-method lookup works on stored
		// state.
		var user = await _userDatabase.GetUserAsync(_userAccessor.User.UserId, cancellationToken).ConfigureAwait(false)
			?? throw CreateNotFoundException();

		// The password method must be bound to this user under the same external key as the
		// signed-in method.
		var method = MultiMethodUserLookup.FindBoundMethod(
			user,
			"password",
			signedInExternalKey
		) ?? throw CreateNotFoundException();

		// The policy receives the method's username.
		var (passwordIsValid, passwordError) = ValidateNewPassword(request, method.Username);

		// Attempts are counted per external key. The stored hash is supplied through a delegate.
		var result = _attemptLimiter.VerifyPassword(
			signedInExternalKey,
			request.OldPassword,
			() => method.PasswordHash
		);

		// A result that needs a rehash still counts as correct. Any result not listed here is
		// treated as incorrect.
		var oldPasswordResult = result switch
		{
			PasswordAttemptResult.PasswordValid or PasswordAttemptResult.PasswordValidRehashNeeded
				=> OldPasswordResultModel.Correct,
			PasswordAttemptResult.TooManyAttempts => OldPasswordResultModel.TooManyAttempts,
			PasswordAttemptResult.IncorrectPassword => OldPasswordResultModel.Incorrect,
			_ => OldPasswordResultModel.Incorrect
		};

		if (oldPasswordResult != OldPasswordResultModel.Correct || !passwordIsValid)
		{
			return new ChangePasswordResponse(oldPasswordResult, passwordIsValid, passwordError);
		}

		// The new hash is computed only after both checks pass. Redeem builds the updated user
		// using the time provider.
		var updatedUser = PasswordLinkRules.Redeem(
			user: user,
			passwordHash: _passwordHasher.HashPassword(
				request.Password.MustNotBeNull(nameof(request.Password))
			),
			timeProvider: _timeProvider
		);

		await _authMethodRevocationHelper.SaveAndRevokeAsync(
			updatedUser,
			method,
			CancellationToken.None
		).ConfigureAwait(false);

		// The attempt count is cleared only after the save has completed.
		_attemptLimiter.Clear(signedInExternalKey);

		// Sign the browser in again with the new password.
		var updatedMethod = await _signInService.SignInAsync(
			AuthMethodIdentityHelper.FromBoundMethod(method, false),
			CancellationToken.None
		).ConfigureAwait(false);

		// A failed re-sign-in is only logged. The password is already saved, so success is still
		// returned.
		if (updatedMethod == null)
		{
			_logger.LogWarning(
				"The password of user {UserId} changed, but the browser could not be signed in again.",
				user.UserId
			);
		}

		return new ChangePasswordResponse(
			OldPasswordResultModel.Correct,
			true,
			""
		);
	}

	/// <summary>
	/// Checks the new password against its confirmation and the password policy, which also
	/// receives the account name.
	/// </summary>
	private (bool isValid, string? error) ValidateNewPassword(
		ChangePasswordRequest request,
		string userName
	)
	{
		// A null or empty new password is rejected before the confirmation is compared.
		if (string.IsNullOrEmpty(request.Password))
		{
			return (false, "New password is required.");
		}

		if (request.Password != request.ConfirmPassword)
		{
			return (false, "Passwords do not match.");
		}

		// The account name is passed to the policy as a one-element list.
		var result = _passwordValidator.Validate(request.Password, [userName]);

		// On success the error is an empty string rather than null.
		return (result.Success, result.Success ? "" : result.Message);
	}

	/// <summary>
	/// Throws InvalidOperationException when there is no current HttpContext.
	/// </summary>
	private HttpContext HttpContext => _httpContextAccessor.HttpContext
		?? throw new InvalidOperationException("A password can only be changed while handling a request.");

	private static NotFoundException CreateNotFoundException()
	{
		return new NotFoundException($"Request '{nameof(ChangePasswordRequest)}' not found");
	}
}
