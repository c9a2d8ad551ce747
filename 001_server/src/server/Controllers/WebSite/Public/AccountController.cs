/*
 * Serves the public account endpoints: login, logout, looking up and using a set-password secret,
 * requesting a password reset mail, and checking a password against the policy. Most actions first
 * read the effective authentication type. Under MultiMethod, logout, login and the set-password
 * POST answer 404, while the set-password GET resolves password links instead of secrets. Login
 * finds the user in the in-memory user cache, verifies the password, asserts the Login operation,
 * signs in, and then rehashes the password if the hasher asks for it. Set-password secrets are
 * encrypted and compared with each user's stored lock secret or password reset secret; a
 * lock-secret match unlocks the account, and any other match resets the password.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login.Model;
using Oblatix.CyveTor.Server.Mailing.UserAccountMail;
using Oblatix.CyveTor.Server.PasswordPolicy;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Public;

[Route("ui-api/account")]
public class AccountController(AccountControllerService accountControllerService, GlobalAppSettings appSettings, IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader, IUserService userService, UserCache userCache, TokenGenerator tokenGenerator, PasswordValidator passwordValidator, UserAccountMail userAccountMail, PasswordHasher passwordHasher, PasswordRehasher passwordRehasher, TimeProvider timeProvider, AuthorizationReader authorizationReader) : Controller
{
    private readonly AccountControllerService _accountControllerService = accountControllerService;
    private readonly GlobalAppSettings _appSettings = appSettings;
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
    private readonly IUserService _userService = userService;
    private readonly UserCache _userCache = userCache;
    private readonly TokenGenerator _tokenGenerator = tokenGenerator;
    private readonly PasswordValidator _passwordValidator = passwordValidator;
    private readonly UserAccountMail _userAccountMail = userAccountMail;
    private readonly PasswordHasher _passwordHasher = passwordHasher;
    private readonly PasswordRehasher _passwordRehasher = passwordRehasher;
    private readonly TimeProvider _timeProvider = timeProvider;

    private readonly AuthorizationReader _authorizationReader = authorizationReader;

    [Route("logout")]
    public async Task<IActionResult> Logout()
    {
        // The type is read once, so the value returned in the 200 body is the same one that was
        // checked.
        var authenticationType = _effectiveAuthenticationTypeReader.Value;

        if (authenticationType == ServerAuthenticationType.MultiMethod)
        {
            return NotFoundUnderMultiMethod();
        }

        // Only the cookie scheme is signed out.
        await HttpContext.SignOutAsync(ServerAuthenticationSchemes.Cookies);
        return StatusCode(200, authenticationType);
    }

    [Route("login")]
    [HttpPost]
    public async Task<IActionResult> Login([FromBody] LoginViewModel loginViewModel)
    {
        if (_effectiveAuthenticationTypeReader.Value == ServerAuthenticationType.MultiMethod)
        {
            return NotFoundUnderMultiMethod();
        }

        // A forbidden state gives 403 before any credentials are looked at, so callers cannot tell
        // whether the credentials were valid.
        if (_accountControllerService.IsForbidden())
        {
            return new StatusCodeResult(403);
        }

        // Missing fields, an unknown or locked user, a user without a stored password, and a wrong
        // password all end in the same 401.
        if (!TryAuthenticate(loginViewModel, out var authenticatedUser, out var verification))
        {
            return new StatusCodeResult(401);
        }

        (await _authorizationReader.CreateAuthorizationTokenAsync(AuthorizationUser.Create(authenticatedUser)).ConfigureAwait(false))
            .AssertAuthorized(Operation.Login);

        // Sign-in happens only after the authorization assertion above has passed. The stored
        // cookie secret is encrypted, so it is decrypted before it is handed over.
        await _accountControllerService.SignInAsync(loginViewModel.RememberMe, authenticatedUser.UserKey, authenticatedUser.DisplayName, EncryptionHelper.Decrypt(authenticatedUser.CookieSecret), isDemoAdmin: false);

        // Rehashing runs after sign-in and uses the plaintext password from the request, which is
        // only available at this point.
        if (verification == PasswordVerificationResult.SuccessRehashNeeded)
        {
            await _passwordRehasher.RehashLegacyUserAsync(authenticatedUser, loginViewModel.Password, CancellationToken.None);
        }

        return new StatusCodeResult(200);
    }

    [HttpGet]
    [Route("setPassword/{secret}")]
    public IActionResult SetPassword(string secret)
    {
        if (_effectiveAuthenticationTypeReader.Value == ServerAuthenticationType.MultiMethod)
        {
            // The lookup uses the current UTC time; a null result, for whatever reason, becomes
            // 404.
            var passwordLink = PasswordLinkRules.Find(_userCache.Users, secret, _timeProvider.GetUtcNow().UtcDateTime);
            if (passwordLink == null)
            {
                return new StatusCodeResult(404);
            }

            return new ObjectResult(new SetPasswordUser { Name = passwordLink.User.Name, Username = passwordLink.Method.Username });
        }

        // Under OpenIdConnect the forbidden state does not block this lookup.
        if (_accountControllerService.IsForbidden() && _effectiveAuthenticationTypeReader.Value != ServerAuthenticationType.OpenIdConnect)
        {
            return new StatusCodeResult(403);
        }

        var user = GetPasswordResetUser(secret);
        if (user == null)
        {
            return new StatusCodeResult(404);
        }

        return new ObjectResult(new SetPasswordUser { Name = user.Name, Username = user.Username.MustNotBeNull("user.Username") });
    }

    [HttpPost]
    [Route("setPassword/{secret}")]
    public async Task<IActionResult> SetPassword([FromBody] SetPasswordModel setPasswordModel, string secret)
    {
        if (_effectiveAuthenticationTypeReader.Value == ServerAuthenticationType.MultiMethod)
        {
            return NotFoundUnderMultiMethod();
        }

        // Windows authentication has no local passwords to set, so it is refused with 403.
        if (_effectiveAuthenticationTypeReader.Value == ServerAuthenticationType.Windows)
        {
            return new StatusCodeResult(403);
        }

        if (string.IsNullOrEmpty(secret))
        {
            return new StatusCodeResult(400);
        }

        // An unknown secret gives 401 here, where the GET endpoint gives 404.
        var user = GetPasswordResetUser(secret);
        if (user == null)
        {
            return new StatusCodeResult(401);
        }

        // The model is validated against the found user's username, so policy rules that depend on
        // the username can apply.
        if (!_accountControllerService.ValidateSetPasswordModelAsync(setPasswordModel, user.Username.MustNotBeNull("user.Username")))
        {
            return new StatusCodeResult(400);
        }

        // GetPasswordResetUser matched either the lock secret or the reset secret, so a mismatch
        // here means the reset secret matched. This comparison relies on Encrypt giving the same
        // output for the same input.
        if (user.LockSecret == EncryptionHelper.Encrypt(secret))
        {
            await UnlockUserAsync(setPasswordModel.Password, user, secret, CancellationToken.None);
        }
        else
        {
            await ResetUserPasswordAsync(setPasswordModel.Password, user, secret, CancellationToken.None);
        }

        return new StatusCodeResult(200);
    }

    [HttpPost]
    [Route("resetPassword")]
    public async Task<IActionResult> ResetPassword([FromBody] ResetPasswordModel resetPasswordModel)
    {
        // Without email settings no reset mail can be sent, so the request is refused with 403.
        if (_accountControllerService.IsForbidden() || _appSettings.GetSnapshot().GetEmail() == null)
        {
            return new StatusCodeResult(403);
        }

        if (string.IsNullOrEmpty(resetPasswordModel?.Email))
        {
            return new StatusCodeResult(400);
        }

        // The email is lower-cased and passed with a fresh token and the current time. A null
        // result means no user was found for it, which gives 401.
        var user = await _userService.ForgetPasswordAsync(new CyveTorUser(resetPasswordModel.Email.ToLower(), _tokenGenerator.Generate(), _timeProvider.GetUtcNow().DateTime), CancellationToken.None);
        if (user == null)
        {
            return new StatusCodeResult(401);
        }

        // The stored reset secret is decrypted, so the mail carries the plaintext value that
        // setPassword/{secret} expects.
        await _userAccountMail.SendPasswordResetMailForForgottenPasswordAsync(user.Username.MustNotBeNull("user.Username"), EncryptionHelper.Decrypt(user.PasswordResetSecret), CancellationToken.None);
        return new StatusCodeResult(200);
    }

    [HttpPost]
    [Route("validatePassword")]
    public IActionResult ValidatePassword([FromBody] ValidatePasswordModel validatePasswordModel)
    {
        // A forbidden state blocks validation unless the type is OpenIdConnect or MultiMethod.
        if (_accountControllerService.IsForbidden() && _effectiveAuthenticationTypeReader.Value is not ServerAuthenticationType.OpenIdConnect and not ServerAuthenticationType.MultiMethod)
        {
            return new StatusCodeResult(403);
        }

        var validatorResult = _passwordValidator.Validate(validatePasswordModel.Password, validatePasswordModel.Username);

        return new ObjectResult(new ValidatePasswordResponseModel { Message = validatorResult.Message, Success = validatorResult.Success });
    }

    private static StatusCodeResult NotFoundUnderMultiMethod() => new(404);

    /// <summary>
    /// Returns true only with a non-null user and a verification other than Failed. On false, the
    /// user may still be set, for example when the password does not match.
    /// </summary>
    private bool TryAuthenticate(LoginViewModel loginViewModel, [NotNullWhen(true)] out ServerUser? user, out PasswordVerificationResult verification)
    {
        user = null;
        verification = PasswordVerificationResult.Failed;

        // Both username and password must be present. The null-conditional call also covers a null
        // model.
        if (string.IsNullOrEmpty(loginViewModel?.Username) || string.IsNullOrEmpty(loginViewModel.Password))
        {
            return false;
        }

        // Usernames are matched lower-cased against UserKey, and locked users, whose LockSecret is
        // set, are skipped. SingleOrDefault throws if two unlocked users share a key.
        user = _userCache.Users.SingleOrDefault(x => x.UserKey == loginViewModel.Username.ToLower() && x.LockSecret == null);
        // An unknown user and a user without a stored password both fail the same way.
        if (user?.Password == null)
        {
            return false;
        }

        verification = _passwordHasher.VerifyHashedPassword(user.Password, loginViewModel.Password);
        return verification != PasswordVerificationResult.Failed;
    }

    /// <summary>
    /// Encrypts the secret and looks for a user whose lock secret or reset secret equals it.
    /// SingleOrDefault throws if more than one user matches.
    /// </summary>
    private ServerUser? GetPasswordResetUser(string secret)
    {
        var encryptedSecret = EncryptionHelper.Encrypt(secret);
        return _userCache.Users.SingleOrDefault(x => x.LockSecret == encryptedSecret || x.PasswordResetSecret == encryptedSecret);
    }

    private async Task UnlockUserAsync(string password, ServerUser user, string lockSecret, CancellationToken cancellationToken)
    {
        // Two new tokens are generated for the rebuilt user, and the plaintext lock secret is
        // passed along with them.
        var source = _userService.CreateUserSource(user.Username.MustNotBeNull("user.Username"), user.DisplayName, password, _tokenGenerator.Generate(), _tokenGenerator.Generate(), lockSecret);
        await _userService.UnlockUserAsync(source, cancellationToken);
    }

    private async Task ResetUserPasswordAsync(string password, ServerUser user, string passwordResetSecret, CancellationToken cancellationToken)
    {
        // Builds the same kind of record as an unlock, but passes the secret as the password reset
        // secret.
        var source = new CyveTorUser(user.Username.MustNotBeNull("user.Username"), user.DisplayName, password, _tokenGenerator.Generate(), _tokenGenerator.Generate(), passwordResetSecret: passwordResetSecret);
        await _userService.ResetPasswordAsync(source, cancellationToken);
    }
}
