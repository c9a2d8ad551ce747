/*
 * Handles password-grant token requests at the configured token path and passes every other
 * request to the next middleware. When the effective authentication type is "MultiMethod", token
 * requests and requests from clients without multi-method support are answered with 403 and
 * ClientUpgradeRequired before any other check. A token request must be a form POST with
 * grant_type "password" and a non-empty username and password; each failed check writes a 400 JSON
 * body with an OAuth-style error code. TryAuthenticateAsync looks up and verifies the user and
 * returns the stored token encoded, which is written with status 200.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.ClientEnvironmentHandling;
using Oblatix.CyveTor.Server.ExceptionHandling;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Authentication;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg
{
    /// <summary>
    /// Middleware for Resource Owner Password Credentials Grant (implements a subset of RFC 6749)
    /// <seealso href="https://tools.ietf.org/html/rfc6749#section-4.3"/>
    /// </summary>
    public class RopcgMiddleware
    {
        /// <summary>
        /// Next pipeline step; it is only invoked for requests that are not token requests.
        /// </summary>
        private readonly RequestDelegate _next;
        private readonly RopcgOptions _options;

        public RopcgMiddleware(RequestDelegate next, IOptions<RopcgOptions> options)
        {
            _next = next;
            // TokenPath is read once here, when the middleware is built.
            _options = options.Value;
        }

        public async Task Invoke(HttpContext context, IUserDatabase userDatabase, PasswordHasher passwordHasher, PasswordRehasher passwordRehasher, IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader)
        {
            // Ordinal comparison makes the match case-sensitive, so "/Token" does not match a
            // TokenPath of "/token".
            var isTokenRequest = context.Request.Path.Equals(_options.TokenPath, StringComparison.Ordinal);

            // This runs before the path dispatch, so old clients are rejected on every path, not
            // only on the token path.
            if (effectiveAuthenticationTypeReader.Value == "MultiMethod")
            {
                if (isTokenRequest || IsOldClientRequest(context))
                {
                    context.Response.StatusCode = 403;
                    // This 403 is written through WriteResultAsync, so it carries no
                    // WWW-Authenticate Bearer header.
                    await context.WriteResultAsync(new ObjectResult(new ErrorResponse(AuthenticationErrorCodes.ClientUpgradeRequired)));
                    return;
                }
            }

            if (!isTokenRequest)
            {
                await _next.Invoke(context);
                return;
            }

            // The method test is an exact, case-sensitive string match against "POST".
            if (!context.Request.Method.Equals("POST") || !context.Request.HasFormContentType)
            {
                await WriteResponseAsync(context, 400, new RopcgResponse
                {
                    Error = "invalid_request"
                }, CancellationToken.None);
                return;
            }

            // A missing grant_type gives empty values, which differ from "password", so it yields
            // unsupported_grant_type rather than invalid_request.
            if (context.Request.Form["grant_type"] != "password")
            {
                await WriteResponseAsync(context, 400, new RopcgResponse
                {
                    Error = "unsupported_grant_type"
                }, CancellationToken.None);
                return;
            }

            // If a field is sent more than once, the cast joins its values with commas.
            var username = (string)context.Request.Form["username"];
            var password = (string)context.Request.Form["password"];
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                await WriteResponseAsync(context, 400, new RopcgResponse
                {
                    Error = "invalid_request"
                }, CancellationToken.None);
                return;
            }

            // An unknown user, a locked account, a wrong password and a missing token all produce
            // the same invalid_grant, so the response does not reveal which check failed.
            var (authenticated, token) = await TryAuthenticateAsync(username, password, userDatabase, passwordHasher, passwordRehasher, CancellationToken.None);
            if (!authenticated)
            {
                await WriteResponseAsync(context, 400, new RopcgResponse
                {
                    Error = "invalid_grant"
                }, CancellationToken.None);
                return;
            }

            await WriteResponseAsync(context, 200, new RopcgResponse
            {
                Token = token
            }, CancellationToken.None);
        }

        private static bool IsOldClientRequest(HttpContext httpContext)
        {
            return CyveTorClientRules.IsCyveTorClientWithoutMultiMethodSupport(ClientEnvironmentHandling.HttpContextExtensions.GetClientEnvironment(httpContext));
        }

        private async Task WriteResponseAsync(HttpContext context, int statusCode, object response, CancellationToken cancellationToken)
        {
            using (Profiler.Task("RopcgMiddleware.WriteResponse"))
            {
                // RopcgResponseMiddleware looks for this Bearer header when deciding whether to
                // rewrite a 401.
                context.Response.Headers.Append(HeaderNames.WWWAuthenticate, "Bearer");
                context.Response.Headers.Append(HeaderNames.ContentType, MediaTypes.ApplicationJson);
                context.Response.StatusCode = statusCode;
                // Null properties are dropped by the RopcgResponse attributes, so an error body is
                // just an indented {"error": "invalid_grant"}.
                await context.Response.WriteAsync(JsonConvert.SerializeObject(response, new JsonSerializerSettings { Formatting = Formatting.Indented }), cancellationToken);
            }
        }

        /// <summary>
        /// Checks run in a fixed order (single user, not locked, has a hash, password verifies, has
        /// a token), and a rehash happens only after all of them pass.
        /// </summary>
        private async Task<Tuple<bool, string>> TryAuthenticateAsync(string username, string password, IUserDatabase userDatabase, PasswordHasher passwordHasher, PasswordRehasher passwordRehasher, CancellationToken cancellationToken)
        {
            var notAuthenticated = Tuple.Create(false, (string)null);

            // The username is lowercased before lookup, so "Alice" and "alice" find the same user.
            var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("CyveTor", username.ToLower()), cancellationToken);

            // More than one match makes SingleOrDefault throw rather than pick a user.
            var user = users.SingleOrDefault();
            if (user == null)
            {
                return notAuthenticated;
            }

            // Locked users and users without a password hash fail before any hashing work is done.
            if (user.LockSecret != null || user.Password == null)
            {
                return notAuthenticated;
            }

            var result = passwordHasher.VerifyHashedPassword(user.Password, password);
            if (result == PasswordVerificationResult.Failed)
            {
                return notAuthenticated;
            }

            if (string.IsNullOrEmpty(user.Token))
            {
                return notAuthenticated;
            }

            if (result == PasswordVerificationResult.SuccessRehashNeeded)
            {
                await passwordRehasher.RehashLegacyUserAsync(user, password, cancellationToken).ConfigureAwait(false);
            }

            // The stored token is passed through TokenEncoder before it reaches the client.
            return Tuple.Create(true, TokenEncoder.Encode(user.Token));
        }
    }

    public class RopcgOptions
    {
        /// <summary>
        /// Path matched against the request path to detect token requests.
        /// </summary>
        public string TokenPath { get; set; }
    }
}
