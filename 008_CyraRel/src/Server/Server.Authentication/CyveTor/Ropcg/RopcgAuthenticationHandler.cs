/*
 * Authenticates non-browser requests from a bearer token in the Authorization header.
 * HandleAuthenticateAsync parses the header and passes the token to CreateTicketAsync.
 * CreateTicketAsync hashes the token, finds the user cached under that hash, and builds a ticket
 * with the user's name and key. Browser requests get no result, which leaves them to other
 * schemes.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.AccessTokens;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users.Caching;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;

public class RopcgAuthenticationHandler : AuthenticationHandler<RopcgAuthenticationOptions>
{
	private readonly UserCache _userCache;

	public RopcgAuthenticationHandler(UserCache userCache, IOptionsMonitor<RopcgAuthenticationOptions> options, ILoggerFactory logger, UrlEncoder encoder)
		: base(options, logger, encoder)
	{
		_userCache = userCache;
	}

	protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
	{
		if (!ApiHelper.IsNonBrowserRequest(Request))
		{
			return AuthenticateResult.NoResult();
		}

		var authorization = Request.Headers[HeaderNames.Authorization].ToString();
		// The challenge header is added before any check, so the response carries it whether
		// authentication succeeds or fails.
		Response.Headers.Append(HeaderNames.WWWAuthenticate, "Bearer");

		if (string.IsNullOrEmpty(authorization))
		{
			return AuthenticateResult.Fail("Authorization header is not present.");
		}
		if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
		{
			return AuthenticateResult.Fail("Invalid authorization header.");
		}

		// The prefix match ignores case, so "bearer  abc " yields "abc".
		var token = authorization["Bearer ".Length..].Trim();
		if (string.IsNullOrEmpty(token))
		{
			return AuthenticateResult.Fail("Invalid token.");
		}

		var ticket = await CreateTicketAsync(token);

		return ticket == null
			? AuthenticateResult.Fail("Invalid token.")
			: AuthenticateResult.Success(ticket);
	}

	protected virtual async Task<AuthenticationTicket?> CreateTicketAsync(string token)
	{
		if (string.IsNullOrEmpty(token)) return null;

		var accessTokenHash = AccessTokenOperations.GetHashToken(token);
		var user = _userCache.GetByAccessToken(accessTokenHash);
		if (user == null)
		{
			return null;
		}

		// A user with a lock secret set is refused even with a valid token, just as the cookie
		// check refuses them.
		if (user.LockSecret != null)
		{
			return null;
		}

		var claims = new List<Claim>
		{
			new (ClaimTypes.Name, user.Name),
			new (ClaimTypes.NameIdentifier, user.UserKey),
		};
		var identity = new ClaimsIdentity(claims, "Token");
		var principal = new ClaimsPrincipal(identity);
		// Each request is authenticated from its own header, and the ticket is marked neither
		// persistent nor refreshable.
		var properties = new AuthenticationProperties { IsPersistent = false, AllowRefresh = false };
		var ticket = new AuthenticationTicket(principal, properties, ServerAuthenticationSchemes.OAuth);

		return await Task.FromResult(ticket);
	}
}
