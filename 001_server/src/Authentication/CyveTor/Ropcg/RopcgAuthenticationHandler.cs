/*
 * Authenticates non-browser requests by a Bearer token in the Authorization header. The token is
 * encrypted with EncryptionHelper and looked up in the user cache in that form. A found user
 * without a LockSecret gets a principal with name and name-identifier claims under the OAuth
 * scheme. Browser requests get NoResult, so other schemes can handle them. Every non-browser
 * request also gets a WWW-Authenticate: Bearer header, the value RopcgResponseMiddleware checks on
 * 401 replies.
 */
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using System.Collections.Generic;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg
{
    public class RopcgAuthenticationHandler : AuthenticationHandler<RopcgAuthenticationOptions>
    {
        private readonly Oblatix.CyveTor.Shared.Users.Caching.UserCache _userCache;

        public RopcgAuthenticationHandler(
            Oblatix.CyveTor.Shared.Users.Caching.UserCache userCache,
            IOptionsMonitor<RopcgAuthenticationOptions> options,
            ILoggerFactory logger,
            UrlEncoder encoder) : base(options, logger, encoder)
        {
            _userCache = userCache;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (!ApiHelper.IsNonBrowserRequest(Request))
            {
                return AuthenticateResult.NoResult();
            }

            var authorization = (string?)Request.Headers[HeaderNames.Authorization];

            // The header is added before any check, so failed and successful attempts both carry
            // it.
            Response.Headers.Append(HeaderNames.WWWAuthenticate, "Bearer");

            if (string.IsNullOrEmpty(authorization))
            {
                return AuthenticateResult.Fail("Authorization header is not present.");
            }

            // The prefix test ignores case, so "bearer abc" passes, while "Basic abc" fails.
            if (!authorization.StartsWith("Bearer ", System.StringComparison.OrdinalIgnoreCase))
            {
                return AuthenticateResult.Fail("Invalid authorization header.");
            }

            // Surrounding whitespace is trimmed, e.g. "Bearer   xyz " gives "xyz"; a token that is
            // only spaces fails the next check.
            var token = authorization.Substring("Bearer ".Length).Trim();

            if (string.IsNullOrEmpty(token))
            {
                return AuthenticateResult.Fail("Invalid token.");
            }

            AuthenticationTicket? ticket;

            // A null ticket covers both an unknown token and a locked user, and both give the same
            // failure message.
            if ((ticket = await CreateTicketAsync(token)) is null)
            {
                return AuthenticateResult.Fail("Invalid token.");
            }

            return AuthenticateResult.Success(ticket);
        }

        protected virtual async Task<AuthenticationTicket?> CreateTicketAsync(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            // The cache is searched by the encrypted form of the token, the same form kept in
            // user.Token, which RopcgMiddleware decrypts before handing it out.
            var encryptedToken = EncryptionHelper.Encrypt(token);

            ServerUser? user;

            if ((user = _userCache.GetByAccessToken(encryptedToken)) is null)
            {
                return null;
            }

            // Any user with a LockSecret is refused, matching the password check in
            // RopcgMiddleware.
            if (user.LockSecret is not null)
            {
                return null;
            }

            var claims = new List<Claim>
		    {
			    new("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", user.Name),
			    new("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", user.UserKey)
		    };

            // A non-empty authentication type makes the identity count as authenticated.
            var identity = new ClaimsIdentity(claims, "Token");

            var principal = new ClaimsPrincipal(identity);

            // The ticket is neither persistent nor refreshable, so it lasts only for this request.
            AuthenticationProperties? properties = new()
            {
                IsPersistent = false,
                AllowRefresh = false,
            };

            // The ticket carries ServerAuthenticationSchemes.OAuth as its scheme name.
            var ticket = new AuthenticationTicket(principal, properties, ServerAuthenticationSchemes.OAuth);

            return await Task.FromResult(ticket);
        }
    }
}
