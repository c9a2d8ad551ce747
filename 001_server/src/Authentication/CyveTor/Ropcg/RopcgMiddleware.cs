/*
 * Serves a password-grant token endpoint at the configured path and passes every other request on.
 * When the effective authentication type is "MultiMethod", token requests and requests from
 * CyveTor clients without multi-method support get 403 with ClientUpgradeRequired before anything
 * else runs. A POST form with grant_type=password, username and password is checked against the
 * user database. On success the user's stored token is decrypted and returned as JSON; otherwise a
 * 400 carries an OAuth-style error code. Each JSON reply from WriteResponseAsync carries
 * WWW-Authenticate: Bearer.
 */
using Oblatix.CyveTor.Server.ClientEnvironmentHandling;
using Oblatix.CyveTor.Server.ExceptionHandling;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Authentication;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg
{
    public class RopcgMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly RopcgOptions _options;

        public RopcgMiddleware(
            RequestDelegate next,
            IOptions<RopcgOptions> options)
        {
            _next = next;
            // The middleware is built once, so TokenPath is read once and stays fixed while the
            // app runs.
            _options = options.Value;
        }

        /// <summary>
        /// The extra parameters are resolved from the request's services on each call.
        /// </summary>
        public async Task Invoke(
            HttpContext context,
            IUserDatabase userDatabase,
            PasswordHasher passwordHasher,
            PasswordRehasher passwordRehasher,
            IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader)
        {
            // The path match is ordinal and case-sensitive, so "/Token" does not match "/token".
            var shouldHandleTokenRequest =
                context.Request.Path.Equals(_options.TokenPath, System.StringComparison.Ordinal);

            // This runs before the path test, so old clients are refused on every path, not only
            // on the token path.
            if (effectiveAuthenticationTypeReader.Value == "MultiMethod")
            {
                if (shouldHandleTokenRequest || IsOldClientRequest(context))
                {
                    // The 403 is written and the request ends here without reaching the rest of
                    // the pipeline.
                    context.Response.StatusCode = 403;

                    await context.WriteResultAsync(
                        new ObjectResult(new ErrorResponse(AuthenticationErrorCodes.ClientUpgradeRequired)));

                    return;
                }
            }

            if (!shouldHandleTokenRequest)
            {
                await _next(context);

                return;
            }

            // The method comparison is ordinal, so "post" is refused; HasFormContentType accepts
            // only url-encoded or multipart bodies.
            if (!context.Request.Method.Equals("POST") || !context.Request.HasFormContentType)
            {
                await WriteResponseAsync(
                    context,
                    400,
                    new RopcgResponse { Error = RopcgContants.Errors.InvalidRequest },
                    CancellationToken.None);

                return;
            }

            // A missing field, or a field sent more than once, does not equal "password" and is
            // rejected below.
            var grantType = context.Request.Form[RopcgContants.Parameters.GrantType];

            if (grantType != RopcgContants.GrantTypes.Password)
            {
                await WriteResponseAsync(
                    context,
                    400,
                    new RopcgResponse { Error = RopcgContants.Errors.UnsupportedGrantType },
                    CancellationToken.None);

                return;
            }

            // Missing fields become null and repeated fields join with commas; null or empty
            // values fail the next check.
            string username = context.Request.Form["username"];
            string password = context.Request.Form["password"];

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                await WriteResponseAsync(
                    context,
                    400,
                    new RopcgResponse { Error = RopcgContants.Errors.InvalidRequest },
                    CancellationToken.None);

                return;
            }

            var (authenticated, token) = await TryAuthenticateAsync(
                username,
                password,
                userDatabase,
                passwordHasher,
                passwordRehasher,
                CancellationToken.None);

            // Unknown user, locked user, wrong password and missing token all produce the same
            // invalid_grant reply, so the caller cannot tell them apart.
            if (!authenticated)
            {
                await WriteResponseAsync(
                    context,
                    400,
                    new RopcgResponse { Error = RopcgContants.Errors.InvalidGrant },
                    CancellationToken.None);

                return;
            }

            await WriteResponseAsync(
                context,
                200,
                new RopcgResponse { Token = token },
                CancellationToken.None);
        }

        private static bool IsOldClientRequest(HttpContext context)
        {
            return CyveTorClientRules.IsCyveTorClientWithoutMultiMethodSupport(context.GetClientEnvironment());
        }

        private async Task WriteResponseAsync(
            HttpContext context,
            int statusCode,
            object response,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("RopcgMiddleware.WriteResponse"))
            {
                // Even 200 and 400 replies carry the Bearer challenge; RopcgResponseMiddleware
                // only acts on 401, so it leaves these alone.
                context.Response.Headers.Append(HeaderNames.WWWAuthenticate, "Bearer");
                context.Response.Headers.Append(HeaderNames.ContentType, MediaTypes.ApplicationJson);
                context.Response.StatusCode = statusCode;

                // Null properties are left out, e.g. a failed login is serialized as {"error":
                // "invalid_grant"}.
                var responseJson = JsonConvert.SerializeObject(
                    response,
                    new JsonSerializerSettings { Formatting = Formatting.Indented });

                await context.Response.WriteAsync(responseJson, cancellationToken);
            }
        }

        private async Task<(bool authenticated, string token)> TryAuthenticateAsync(
            string username,
            string password,
            IUserDatabase userDatabase,
            PasswordHasher passwordHasher,
            PasswordRehasher passwordRehasher,
            CancellationToken cancellationToken)
        {
            var unauthenticatedResponse = (false, (string)null!);

            // The username is lowercased before the lookup, so "Alice" and "alice" query the same
            // key.
            var query = UserDatabaseQuery.All
                .WithUserTypeAndKey("CyveTor", username.ToLower());

            // SingleOrDefault throws if more than one user matches the query.
            var user = (await userDatabase.GetAsync(query, cancellationToken)).SingleOrDefault();

            if (user is null)
            {
                return unauthenticatedResponse;
            }

            // Users with a LockSecret or without a stored password hash are refused before the
            // password is checked.
            if (user.LockSecret is not null || user.Password is null)
            {
                return unauthenticatedResponse;
            }

            var verificationResult = passwordHasher.VerifyHashedPassword(user.Password, password);

            if (verificationResult == Microsoft.AspNetCore.Identity.PasswordVerificationResult.Failed)
            {
                return unauthenticatedResponse;
            }

            // This check comes after verification, so a user with a correct password but no token
            // is refused and the hash is not rewritten.
            if (string.IsNullOrEmpty(user.Token))
            {
                return unauthenticatedResponse;
            }

            // The rehash runs only after every check has passed, so refused logins never change
            // the stored hash.
            if (verificationResult == Microsoft.AspNetCore.Identity.PasswordVerificationResult.SuccessRehashNeeded)
            {
                await passwordRehasher.RehashLegacyUserAsync(user, password, cancellationToken).ConfigureAwait(false);
            }

            // user.Token is stored encrypted; the client gets the decrypted value, and
            // RopcgAuthenticationHandler encrypts it again to find the user.
            var token = EncryptionHelper.Decrypt(user.Token)!;

            return (true, token);
        }
    }
}
