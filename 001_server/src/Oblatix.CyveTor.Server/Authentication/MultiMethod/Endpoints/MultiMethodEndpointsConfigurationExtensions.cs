using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;

/// <summary>
/// Wires the multi-method external-login endpoints into the host.
/// </summary>
public static class MultiMethodEndpointsConfigurationExtensions
{
    /// <summary>
    /// Answers every path that belongs to the multi-method endpoint set with 404 while a
    /// different AuthenticationType is effective, so none of those paths is reachable in a
    /// process whose handlers only run under multi-method. The set is the protocol paths
    /// answered inside UseAuthentication plus the Entra sign-in callback.
    /// </summary>
    public static IApplicationBuilder UseMultiMethodEndpointsGate(
        this IApplicationBuilder app, IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader) =>
        app.UseWhen(
            context => effectiveAuthenticationTypeReader.Value != "MultiMethod" &&
                       IsPathAnsweredInsideAuthentication(context.Request.Path),
            branch => branch.Run(context =>
            {
                // Run ends the branch, so nothing later in the pipeline sees these paths. To block
                // the protocol paths, the gate has to be registered ahead of UseAuthentication.
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return Task.CompletedTask;
            }));

    /// <summary>
    /// Maps the multi-method endpoints: the authorization endpoint, the token endpoint,
    /// the unauthenticated auth-methods discovery document and the method sign-in endpoints.
    /// </summary>
    public static void MapMultiMethodEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // The cast picks the Delegate overload. A bare method group could bind to RequestDelegate,
        // and the returned IResult would never be written.
        endpoints.MapGet(AuthorizationEndpointHandler.EndpointPath, (Func<HttpContext, Task<IResult>>)AuthorizationEndpointHandler.HandleAsync)
            .AllowAnonymous();
        endpoints.MapPost("connect/token", (Func<HttpContext, Task<IResult>>)TokenEndpointHandler.HandleAsync)
            .AllowAnonymous();
        // The discovery document and the method endpoints must be reachable before sign-in. Each
        // handler still returns 404 outside multi-method.
        endpoints.MapGet("/.well-known/auth-methods", AuthMethodsEndpointHandler.Handle)
            .AllowAnonymous();
        endpoints.MapGet(
                "/sign-in/windows",
                Windows.WindowsSignInEndpointHandler.HandleAsync)
            .AllowAnonymous();
        endpoints.MapGet(
                "/sign-in/entra",
                Entra.EntraSignInEndpointHandler.HandleAsync)
            .AllowAnonymous();
    }

    /// <summary>
    /// The paths this server answers inside UseAuthentication (authorization, token,
    /// authorization-server discovery, JWKS) plus the Entra sign-in callback.
    /// </summary>
    private static bool IsPathAnsweredInsideAuthentication(PathString path) =>
        path.StartsWithSegments("/connect") ||
        path.StartsWithSegments("/.well-known/openid-configuration") ||
        path.StartsWithSegments("/.well-known/oauth-authorization-server") ||
        path.StartsWithSegments("/.well-known/jwks") ||
        path.Equals("/sign-in/entra/callback", StringComparison.OrdinalIgnoreCase);
}
