/*
 * Authenticates requests that carry an API token and answers challenges for them. The token value
 * read from the request goes to ApiTokenAuthenticator. On success, the use is buffered by
 * ApiUsageRecorder and a claims identity for the owning user is issued with fixed scopes.
 * Challenges reuse the cached authentication result to tell a missing token from an invalid one.
 * MCP requests are handed to the OpenIddict validation scheme, while other requests get a Bearer
 * header written directly.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using OpenIddict.Abstractions;
using OpenIddict.Validation.AspNetCore;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;
using Oblatix.CyveTor.Server.Mcp;
using Oblatix.CyveTor.Shared;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public class ApiTokenAuthenticationHandler(
    ApiTokenAuthenticator apiTokenAuthenticator,
    ApiUsageRecorder apiUsageRecorder,
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    private readonly ApiTokenAuthenticator _apiTokenAuthenticator = apiTokenAuthenticator;
    private readonly ApiUsageRecorder _apiUsageRecorder = apiUsageRecorder;

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var value = Request.GetApiTokenValue();
        if (value is null)
        {
            // No token means this scheme has no opinion, which is different from failing.
            return AuthenticateResult.NoResult();
        }

        var result = await _apiTokenAuthenticator.AuthenticateAsync(value, Context.RequestAborted);
        // Matches only when the result exists and both the token and the user are non-null;
        // anything else is a failure.
        if (result is not ({ } token, { } user))
        {
            return AuthenticateResult.Fail("The API token is not valid.");
        }

        // Usage is recorded only after authentication has succeeded, so rejected tokens leave no
        // trace.
        _apiUsageRecorder.RecordToken(token);

        // The name and role claim types are set so that Identity.Name reads the name claim.
        var identity = new ClaimsIdentity(Scheme.Name, Claims.Name, Claims.Role);
        identity.SetClaim(Claims.Subject, user.UserKey);
        identity.SetClaim("auth_key", token.Id.MustNotBeNull("token.Id"));
        identity.SetClaim("auth_method", "token");
        // A blank name becomes null, so no name claim is emitted instead of an empty one.
        identity.SetClaim(Claims.Name, string.IsNullOrWhiteSpace(user.Name) ? null : user.Name);
        // Every token gets both scopes, whatever user or name it carries.
        identity.SetScopes(["cyvetor.api", "mcp:tools"]);

        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name));
    }

    protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.StatusCode = StatusCodes.Status401Unauthorized;

        // Reuses the result cached by an earlier authentication, so the token is not looked up
        // twice; no token yields NoResult, whose Failure is null.
        var result = await HandleAuthenticateOnceSafeAsync();
        var tokenWasInvalid = result.Failure is not null || properties.Items.ContainsKey(".error");

        if (Request.IsMcpRequest())
        {
            if (tokenWasInvalid)
            {
                // OpenIddict reads this item and puts invalid_token into its own challenge.
                properties.Items[".error"] = "invalid_token";
            }

            await Context.ChallengeAsync(OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme, properties);
        }
        else
        {
            // For example, a request without a token gets "Bearer", while a rejected token gets
            // the invalid_token error.
            Response.Headers.Append(HeaderNames.WWWAuthenticate, tokenWasInvalid ? "Bearer error=\"invalid_token\"" : "Bearer");
        }
    }
}
