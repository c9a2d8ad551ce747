/*
 * Authenticates requests that carry an API token. HandleAuthenticateAsync asks
 * ApiTokenAuthenticator for the matching token and user, records the use with ApiUsageRecorder and
 * issues a ticket with subject, token id, method, name and fixed scopes. HandleChallengeAsync
 * reuses that result to choose between a plain 401 and an invalid_token error, handing MCP
 * requests to the OpenIddict validation challenge.
 */
using System.Security.Claims;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;
using Oblatix.CyveTor.Server.Mcp;
using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public class ApiTokenAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions> {

    private readonly ApiTokenAuthenticator _apiTokenAuthenticator;
    private readonly ApiUsageRecorder _apiUsageRecorder;

    public ApiTokenAuthenticationHandler (
        ApiTokenAuthenticator apiTokenAuthenticator,
        ApiUsageRecorder apiUsageRecorder,
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        System.Text.Encodings.Web.UrlEncoder encoder) : base(options, logger, encoder) {
        _apiTokenAuthenticator = apiTokenAuthenticator;
        _apiUsageRecorder = apiUsageRecorder;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync () {
        var headerValue = Request.GetApiTokenValue();
        if (headerValue == null) {
            // With no token value the scheme declines rather than fails, leaving the request to
            // other schemes.
            return AuthenticateResult.NoResult();
        }
        // Fails unless the result deconstructs into a non-null token and a non-null user, so a
        // token that is present but not accepted is a failure, not NoResult.
        if (await _apiTokenAuthenticator.AuthenticateAsync(headerValue, Context.RequestAborted).ConfigureAwait(false) is not ({ } token, { } user)) {
            return AuthenticateResult.Fail("The API token is not valid.");
        }
        _apiUsageRecorder.RecordToken(token);
        // Name and role claim types are set to "name" and "role", so Identity.Name reads the name
        // claim set below.
        var identity = new ClaimsIdentity(Scheme.Name, "name", "role");
        identity.SetClaim("sub", user.UserKey);
        identity.SetClaim("auth_key", token.Id.MustNotBeNull());
        identity.SetClaim("auth_method", "token");
        // A blank or whitespace name is passed as null instead.
        identity.SetClaim("name", string.IsNullOrWhiteSpace(user.Name) ? null : user.Name);
        identity.SetScopes(["cyvetor.api", "mcp:tools"]);
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, Scheme.Name);
        return AuthenticateResult.Success(ticket);
    }

    protected override async Task HandleChallengeAsync (AuthenticationProperties properties) {
        Response.StatusCode = 401;
        // Reuses this request's cached authentication outcome; a failure, or an ".error" item
        // already in the properties, marks the token as invalid.
        var result = await HandleAuthenticateOnceSafeAsync().ConfigureAwait(false);
        var invalidToken = result.Failure != null || properties.Items.ContainsKey(".error");
        if (Request.IsMcpRequest()) {
            if (invalidToken) {
                properties.Items[".error"] = "invalid_token";
            }
            await Context.ChallengeAsync("OpenIddict.Validation.AspNetCore", properties).ConfigureAwait(false);
        }
        else {
            // Non-MCP callers get the header written here, carrying the invalid_token error only
            // when invalidToken is set.
            var value = invalidToken ? "Bearer error=\"invalid_token\"" : "Bearer";
            Response.Headers.Append(HeaderNames.WWWAuthenticate, value);
        }
    }

}
