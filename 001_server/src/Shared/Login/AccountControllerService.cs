/*
 * Supports the login flow: it signs a user in with an authentication cookie, reports whether the
 * effective authentication type is anything other than CyveTor, and checks new passwords.
 * SignInAsync needs an active HTTP request. It builds a claims principal holding the user key,
 * display name and cookie secret, then issues the cookie with an expiry set by the remember-me
 * choice or by settings. Password checks first require two matching, non-empty entries before the
 * policy validator runs.
 */
using System.Security.Claims;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login.Model;
using Oblatix.CyveTor.Server.PasswordPolicy;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;

public class AccountControllerService
{
	private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
	private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
	private readonly IHttpContextAccessor _httpContextAccessor;
	private readonly PasswordValidator _passwordValidator;
	private readonly TimeProvider _timeProvider;

	public AccountControllerService(IGlobalAppSettingsSnapshot appSettingsSnapshot, IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader, IHttpContextAccessor httpContextAccessor, PasswordValidator passwordValidator, TimeProvider timeProvider)
	{
		_appSettingsSnapshot = appSettingsSnapshot;
		_effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
		_httpContextAccessor = httpContextAccessor;
		_passwordValidator = passwordValidator;
		_timeProvider = timeProvider;
	}

	public async Task SignInAsync(bool rememberMe, string userKey, string displayName, string cookieSecret, bool isDemoAdmin = false)
	{
		if (_httpContextAccessor.HttpContext == null)
		{
			throw new InvalidOperationException("HttpContext is null");
		}

		var now = _timeProvider.GetUtcNow();
		var httpContext = _httpContextAccessor.HttpContext;
		var principal = CreateClaimsPrincipal(userKey, displayName, cookieSecret, isDemoAdmin);
		var properties = new AuthenticationProperties { IsPersistent = rememberMe };
		// Remember-me cookies last 30 days. Otherwise the web.authentication.cookieDuration
		// setting is read in seconds, and 24 hours (86400 s) is used when it is unset; for
		// example, a value of 3600 expires the cookie one hour after sign-in.
		properties.ExpiresUtc = rememberMe
			? now.AddDays(30)
			: now.AddSeconds(_appSettingsSnapshot.Get<int?>("web.authentication.cookieDuration") ?? TimeSpan.FromHours(24).TotalSeconds);
		await httpContext.SignInAsync(ServerAuthenticationSchemes.Cookies, principal, properties);
	}

	public bool IsForbidden()
	{
		return _effectiveAuthenticationTypeReader.Value != "CyveTor";
	}

	public bool ValidateSetPasswordModelAsync(SetPasswordModel setPasswordModel, string username)
	{
		// The match check runs first, so the policy validator only sees passwords that are
		// non-empty and equal to their confirmation.
		return ValidatePasswordAndPasswordConfirm(setPasswordModel.Password, setPasswordModel.ConfirmPassword) && _passwordValidator.Validate(setPasswordModel.Password, [username]).Success;
	}

	public bool ValidatePasswordAndPasswordConfirm(string password, string confirmPassword)
	{
		return !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(confirmPassword) && password == confirmPassword;
	}

	private ClaimsPrincipal CreateClaimsPrincipal(string username, string displayName, string cookieHash, bool isDemoAdmin)
	{
		var claims = new List<Claim>
		{
			new(ClaimTypes.NameIdentifier, username),
			new(ClaimTypes.Name, displayName),
			new(ClaimTypes.Hash, cookieHash),
		};

		if (isDemoAdmin)
		{
			// The claim is added only for demo admins. Other users carry no isDemoAdmin claim at
			// all, rather than a claim set to false.
			claims.Add(new Claim("isDemoAdmin", "1"));
		}

		var identity = new ClaimsIdentity(claims, "Cookie");

		return new ClaimsPrincipal(identity);
	}
}
