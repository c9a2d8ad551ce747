/*
 * Handles a signed-in browser's request to change its own password, taking one of two paths
 * depending on the server's effective authentication type. Any type other than CyveTor or
 * MultiMethod is rejected with a NotFoundException. Each path first confirms the session cookie
 * for its scheme. It then checks the new password and the old one, and returns both results
 * together without changing anything if either fails. On success, the CyveTor path resets the user
 * through the user service and issues a fresh cookie. The MultiMethod path stores a new hash,
 * revokes through the revocation helper, clears the attempt counter and signs the browser in
 * again.
 */
using System.Threading;
using System.Threading.Tasks;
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
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.CyveTor.Server.UiHandlers.App.Authentication;

public class ChangePasswordRequestHandler : IRequestHandler<ChangePasswordRequest, ChangePasswordResponse>
{
    private readonly AccountControllerService _accountControllerService;
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly AuthMethodRevocationHelper _authMethodRevocationHelper;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<ChangePasswordRequestHandler> _logger;
    /// <summary>
    /// Counts old-password attempts per external key in the MultiMethod path only; the CyveTor path
    /// verifies straight through the hasher.
    /// </summary>
    private readonly PasswordSignInAttemptLimiter _attemptLimiter;
    private readonly PasswordHasher _passwordHasher;
    private readonly PasswordValidator _passwordValidator;
    private readonly IMultiMethodSignInService _signInService;
    private readonly System.TimeProvider _timeProvider;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IUserService _userService;

    public ChangePasswordRequestHandler(AccountControllerService accountControllerService,
                                        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
                                        AuthMethodRevocationHelper authMethodRevocationHelper,
                                        IHttpContextAccessor httpContextAccessor,
                                        ILogger<ChangePasswordRequestHandler> logger,
                                        PasswordSignInAttemptLimiter attemptLimiter,
                                        PasswordHasher passwordHasher,
                                        PasswordValidator passwordValidator,
                                        IMultiMethodSignInService signInService,
                                        System.TimeProvider timeProvider,
                                        TokenGenerator tokenGenerator,
                                        IUserAccessor userAccessor,
                                        IUserDatabase userDatabase,
                                        IUserService userService)
    {
        _accountControllerService       = accountControllerService;
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _authMethodRevocationHelper     = authMethodRevocationHelper;
        _httpContextAccessor            = httpContextAccessor;
        _logger                         = logger;
        _attemptLimiter                 = attemptLimiter;
        _passwordHasher                 = passwordHasher;
        _passwordValidator              = passwordValidator;
        _signInService                  = signInService;
        _timeProvider                   = timeProvider;
        _tokenGenerator                 = tokenGenerator;
        _userAccessor                   = userAccessor;
        _userDatabase                   = userDatabase;
        _userService                    = userService;
    }

    /// <summary>
    /// The cancellation token reaches only the MultiMethod path, and the chosen path's task is
    /// returned without awaiting here.
    /// </summary>
    public Task<ChangePasswordResponse> Handle(ChangePasswordRequest request, CancellationToken cancellationToken)
    {
        return _effectiveAuthenticationTypeReader.Value switch
               {
                   ServerAuthenticationType.CyveTor    => ChangeLegacyPasswordAsync(request),
                   ServerAuthenticationType.MultiMethod  => ChangeMultiMethodPasswordAsync(request, cancellationToken),
                   _                                => throw CreateNotFoundException()
               };
    }

    private async Task<ChangePasswordResponse> ChangeLegacyPasswordAsync(ChangePasswordRequest request)
    {
        // The cookie scheme is authenticated explicitly, and its properties are needed later to
        // keep the persistence flag; without a valid cookie the request is reported as not found
        // rather than unauthorized.
        var session = await HttpContext.AuthenticateAsync(ServerAuthenticationSchemes.Cookies).ConfigureAwait(false);
        if (!session.Succeeded)
        {
            throw CreateNotFoundException();
        }

        var user = _userAccessor.User;
        var username = user.Username.MustNotBeNull();
        // The new password is checked before the old one is verified so both outcomes go back
        // together, e.g. a wrong old password with a mismatched confirmation yields (Incorrect,
        // false, "Passwords do not match.").
        var (success, message) = ValidateNewPassword(request, username);
        // A null old password is passed to the hasher as an empty string; every result except
        // Failed, including SuccessRehashNeeded, counts as correct.
        var passwordVerificationResult = _passwordHasher.VerifyHashedPassword(user.Password.MustNotBeNull(), request.OldPassword ?? "");
        var oldPasswordResult = passwordVerificationResult == Microsoft.AspNetCore.Identity.PasswordVerificationResult.Failed
                                    ? OldPasswordResultModel.Incorrect
                                    : OldPasswordResultModel.Correct;
        
        // Returning here leaves the stored user untouched.
        if (oldPasswordResult != OldPasswordResultModel.Correct || !success)
        {
            return new ChangePasswordResponse(oldPasswordResult, success, message);
        }

        // The replacement user keeps the username and display name, takes the new password, and
        // gets two freshly generated tokens; CancellationToken.None means the request's
        // cancellation cannot stop the reset once verification passed.
        var serverUser = await _userService.ResetPasswordHardAsync(new CyveTorUser(username,
                                                                                     user.DisplayName,
                                                                                     request.Password.MustNotBeNull(),
                                                                                     _tokenGenerator.Generate(),
                                                                                     _tokenGenerator.Generate(),
                                                                                     null,
                                                                                     null),
                                                                   CancellationToken.None)
                                           .ConfigureAwait(false);
        // When the service returns null, no new cookie is issued, but the response still reports
        // success.
        if (serverUser != null)
        {
            // The new cookie keeps the old session's persistence and is built from the decrypted
            // stored cookie secret of the returned user.
            await _accountControllerService.SignInAsync(session.Properties.MustNotBeNull().IsPersistent,
                                                        serverUser.UserKey,
                                                        serverUser.DisplayName,
                                                        EncryptionHelper.Decrypt(serverUser.CookieSecret!),
                                                        false).ConfigureAwait(false);
        }

        return new ChangePasswordResponse(OldPasswordResultModel.Correct, true, "");
    }

    private async Task<ChangePasswordResponse> ChangeMultiMethodPasswordAsync(ChangePasswordRequest request,
                                                                              CancellationToken cancellationToken)
    {
        // Requests carrying a bearer token are turned away, so only cookie sessions reach the
        // change.
        if (HttpContext.Request.GetBearerToken() != null)
        {
            throw CreateNotFoundException();
        }

        var session = await HttpContext.AuthenticateAsync("MultiMethodCookies").ConfigureAwait(false);
        // The pattern both requires the session to have been signed in with the password method
        // and captures that method for its external key; sessions from other methods get not
        // found.
        if (!session.Succeeded || _userAccessor.SignedInAuthMethod is not { MethodType: PasswordAuthMethodProvider.MethodType } signedInUserMethod)
        {
            throw CreateNotFoundException();
        }

        var externalKey = signedInUserMethod.ExternalKey;
        // The user is reloaded from the database so the hash checked is the stored one; a missing
        // user or an unbound method ends in not found.
        var user = await _userDatabase.GetUserAsync(_userAccessor.User.UserId, cancellationToken).ConfigureAwait(false) ?? throw CreateNotFoundException();
        var method = MultiMethodUserLookup.FindBoundMethod(user, PasswordAuthMethodProvider.MethodType, externalKey) ?? throw CreateNotFoundException();

        var (success, message) = ValidateNewPassword(request, method.Username);
        // The hash is handed over as a getter, so the limiter reads it only when it actually
        // verifies; TooManyAttempts gets its own result so the client can tell a lockout from a
        // wrong password.
        var attemptResult = _attemptLimiter.VerifyPassword(externalKey, request.OldPassword, () => method.PasswordHash);
        
        var oldPasswordResult = attemptResult switch
                                {
                                    PasswordAttemptResult.Verified or PasswordAttemptResult.VerifiedRehashNeeded => OldPasswordResultModel.Correct,
                                    PasswordAttemptResult.TooManyAttempts => OldPasswordResultModel.TooManyAttempts,
                                    _ => OldPasswordResultModel.Incorrect
                                };
        
        if (oldPasswordResult != OldPasswordResultModel.Correct || !success)
        {
            return new ChangePasswordResponse(oldPasswordResult, success, message);
        }

        // The new hash is applied to the reloaded user through PasswordLinkRules.Redeem, which
        // also receives the time provider.
        var updatedUser = PasswordLinkRules.Redeem(user, _passwordHasher.HashPassword(request.Password.MustNotBeNull()), _timeProvider);
        // Saving and revoking use CancellationToken.None so an aborted request cannot stop this
        // step partway.
        await _authMethodRevocationHelper.SaveAndRevokeAsync(updatedUser, method, CancellationToken.None).ConfigureAwait(false);
        // The counter is cleared only after the save returns; if saving throws, earlier failed
        // attempts still count.
        _attemptLimiter.Clear(externalKey);

        // A failed re-sign-in is only logged because the password is already changed; the response
        // still reports success.
        var signInUser = await _signInService.SignInAsync(AuthMethodIdentityHelper.FromBoundMethod(method, false), CancellationToken.None).ConfigureAwait(false);
        if (signInUser == null)
        {
            _logger.LogWarning("The password of user {UserId} changed, but the browser could not be signed in again.", user.UserId);
        }

        return new ChangePasswordResponse(OldPasswordResultModel.Correct, true, "");
    }

    /// <summary>
    /// Checks run in order (empty, mismatch, then policy) and the first failure wins; the username
    /// goes to the validator as the only entry in its list, and a passing result carries an empty
    /// message.
    /// </summary>
    private (bool success, string message) ValidateNewPassword(ChangePasswordRequest request, string username)
    {
        if (string.IsNullOrEmpty(request.Password))
        {
            return (false, "New password is required.");
        }

        if (request.Password != request.ConfirmPassword)
        {
            return (false, "Passwords do not match.");
        }

        var validatorResult = _passwordValidator.Validate(request.Password, [username]);
        return (validatorResult.Success, validatorResult.Success ? "" : validatorResult.Message);
    }

    /// <summary>
    /// Throws when no request is being handled, so neither change path can run outside an HTTP
    /// request.
    /// </summary>
    private HttpContext HttpContext => _httpContextAccessor.HttpContext
                                       ?? throw new System.InvalidOperationException("A password can only be changed while handling a request.");

    /// <summary>
    /// Every rejection uses this same exception, so the caller cannot tell an unsupported mode from
    /// a missing session, user or method.
    /// </summary>
    private static NotFoundException CreateNotFoundException()
    {
        return new NotFoundException($"Request '{nameof(ChangePasswordRequest)}' not found");
    }
}
