using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Turns a denied <see cref="MultiMethodScopeRequirement"/> into the standard OAuth 2.0 challenge response:
/// 403 carrying <c>WWW-Authenticate: Bearer error="insufficient_scope" scope="..."</c>. MCP clients read the
/// required scope from there and re-authorize to escalate. Every other denial keeps ASP.NET Core's default
/// 403.
/// </summary>
public class MultiMethodScopeAuthorizationMiddlewareResultHandler : IAuthorizationMiddlewareResultHandler
{
    private readonly AuthorizationMiddlewareResultHandler _defaultHandler = new();

    public async Task HandleAsync(RequestDelegate next, HttpContext context, AuthorizationPolicy policy, PolicyAuthorizationResult authorizeResult)
    {
        // Only a forbidden result with a failed scope requirement gets the insufficient_scope
        // answer. Every other result goes to the default handler.
        if (authorizeResult.Forbidden
            && authorizeResult.AuthorizationFailure?.FailedRequirements.Any(requirement => requirement is MultiMethodScopeRequirement) == true)
        {
            var properties = new AuthenticationProperties(new Dictionary<string, string?>
            {
                [".error"] = "insufficient_scope",
                [".scope"] = "mcp:tools",
            });

            // The error and scope travel in the properties to the MultiMethodBearer handler's
            // forbid. The return keeps the default handler from writing a second response.
            await context.ForbidAsync("MultiMethodBearer", properties).ConfigureAwait(false);
            return;
        }

        await _defaultHandler.HandleAsync(next, context, policy, authorizeResult).ConfigureAwait(false);
    }
}
