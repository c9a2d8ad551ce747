/*
 * Checks each signed-in cookie against the cached user record, and decides how cookie challenges
 * and forbids are answered. ValidateAsync needs both a user-key claim and a raw secret claim. It
 * hashes the secret and compares it with the user's stored cookie secret, and signs the user out
 * on any failure. The redirect handlers sort requests into script, API and browser cases, and only
 * browsers get a real redirect.
 */
using System.Security.Claims;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.AccessTokens;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using ArgumentException = System.ArgumentException;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor;

public class CookieValidator
{
	private readonly UserCache _userCache;

	public CookieValidator(UserCache userCache)
	{
		_userCache = userCache;
	}

	public async Task ValidateAsync(CookieValidatePrincipalContext context)
	{
		var principal = context.Principal;
		var userKeyClaim = principal?.FindFirst(a => a.Type == ClaimTypes.NameIdentifier);
		if (userKeyClaim == null)
		{
			await SignOutAsync(context);
			return;
		}

		var hashSecretClaim = principal?.FindFirst(a => a.Type == ClaimTypes.Hash);
		if (hashSecretClaim == null)
		{
			// This shouldn't really happen, but lets check for null value just in case.
			await SignOutAsync(context);
			return;
		}

		// This actually hashes the raw secret from the cookie.
		var cookieSecret = AccessTokenOperations.GetHashToken(hashSecretClaim.Value);

		var user = _userCache.GetByUserKey(userKeyClaim.Value);
		// Any one of these conditions rejects the cookie: the user is gone from the cache, the
		// cookie secret has changed, or a lock secret is set.
		if (user == null || user.CookieSecret != cookieSecret || user.LockSecret != null)
		{
			await SignOutAsync(context);
		}
	}

	private async Task SignOutAsync(CookieValidatePrincipalContext context)
	{
		// Rejecting the principal only drops it for this request; the sign-out also clears the
		// cookie so it is not sent again.
		context.RejectPrincipal();
		await context.HttpContext.SignOutAsync(ServerAuthenticationSchemes.Cookies);
	}

	public async Task RedirectToLoginAsync(RedirectContext<CookieAuthenticationOptions> context)
	{
		if (ApiHelper.IsJavascriptRequest(context.Request))
		{
			context.Response.StatusCode = 401;
			var redirectUri = new Uri(context.RedirectUri);
			context.Response.Headers.Append("Location", redirectUri.AbsolutePath);
		}
		else if (ApiHelper.IsApiRequest(context.Request))
		{
			context.Response.StatusCode = 401;
		}
		else
		{
			context.Response.Redirect(context.RedirectUri);
		}

		await Task.FromResult(0);
	}

	public async Task RedirectToAccessDeniedAsync(RedirectContext<CookieAuthenticationOptions> context)
	{
		context.Response.StatusCode = 403;

		await Task.FromResult(0);
	}
}
