/*
 * Authenticates and authorizes UI API requests routed under ui-api/requests. For requests whose
 * type carries a UiRequestAttribute with access other than None, the middleware runs
 * authentication with the default authorization policy. The endpoint filter then decides the
 * outcome: unknown names or types not placed on this server give 404, a missing token gives a
 * challenge or 401, and a token lacking a required operation gives 403. Both rely on
 * GetUiRequestAttributeOnThisServer to resolve the name to an attribute, so one lookup decides
 * both whether a request is authenticated and whether it is authorized.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Authentication;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.Ui;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Shared.Security;
using Shared.Helpers;
using Shared.Ipc;
using Shared.Runtime;

public static class UiConfigurationExtensions
{
    /// <summary>
    /// The middleware reads the requestName route value, so it only acts where routing has already
    /// set that value; otherwise it does nothing.
    /// </summary>
    public static IApplicationBuilder UseUiRequestsAuthentication(this IApplicationBuilder app)
    {
        return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
    }

    public static RouteHandlerBuilder MapUiRequests(this IEndpointRouteBuilder endpoints)
    {
        return endpoints
            .MapRemoteRequests("ui-api/requests")
            .AddEndpointFilter<UiRequestAuthorizationFilter>();
    }
}

public class UiRequestAuthenticationMiddleware
{
    private readonly RequestDelegate _next;

    public UiRequestAuthenticationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        // Both the route value and the path prefix must match; any other request passes straight
        // to the next component untouched.
        if (context.GetRouteValue("requestName") is string requestName &&
            context.Request.Path.StartsWithSegments("/ui-api/requests"))
        {
            await AuthenticateUiRequestAsync(context, requestName);
        }

        await _next(context);
    }

    private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
    {
        var requestAttribute = context.GetUiRequestAttributeOnThisServer(requestName);

        // Requests that are unknown, not available on this server, or marked None skip
        // authentication entirely.
        if (requestAttribute is not null && requestAttribute.Access != UiRequestAccess.None)
        {
            var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
            var policy = await policyProvider.GetDefaultPolicyAsync();

            var evaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
            // The authentication result is not inspected here, so the request continues either way
            // and the filter turns a missing token into 401 or a challenge.
            await evaluator.AuthenticateAsync(policy!, context);
        }
    }
}

public class UiRequestAuthorizationFilter : IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(
        EndpointFilterInvocationContext context,
        EndpointFilterDelegate next)
    {
        if (context.HttpContext.GetRouteValue("requestName") is not string requestName)
        {
            return Results.NotFound();
        }

        var requestAttribute = context.HttpContext.GetUiRequestAttributeOnThisServer(requestName);
        if (requestAttribute is null)
        {
            return Results.NotFound($"Request '{requestName}' not found");
        }

        if (requestAttribute.Access != UiRequestAccess.None)
        {
            var token = context.HttpContext.RequestServices.GetRequiredService<IAuthorizationTokenAccessor>();

            // A protected request with no token gets a challenge when the effective authentication
            // type is MultiMethod, and a plain 401 otherwise.
            if (token.Token == AuthorizationToken.Nothing)
            {
                return context.HttpContext.RequestServices
                           .GetRequiredService<IEffectiveAuthenticationTypeReader>()
                           .Value == "MultiMethod"
                    ? Results.Challenge()
                    : Results.Unauthorized();
            }

            // Every required operation must be authorized, and the first missing one ends the
            // request with 403.
            foreach (var requiredOperation in GetRequiredOperations(requestAttribute.Access))
            {
                if (!token.Token.IsAuthorized(requiredOperation))
                {
                    return Results.Forbid();
                }
            }
        }

        var result = await next(context);

        return result;
    }

    /// <summary>
    /// Example: RequireExtendedAccess yields ViewOwnData then ViewExtendedInformation, any other
    /// non-None access yields only ViewOwnData, and None yields nothing.
    /// </summary>
    private static IEnumerable<Operation> GetRequiredOperations(UiRequestAccess requestAccess)
    {
        if (requestAccess is not UiRequestAccess.None)
        {
            yield return Operation.ViewOwnData;
        }

        if (requestAccess is UiRequestAccess.RequireExtendedAccess)
        {
            yield return Operation.ViewExtendedInformation;
        }
    }
}

public static class UiRequestHttpContextExtensions
{
    public static UiRequestAttribute? GetUiRequestAttributeOnThisServer(
        this HttpContext context,
        string requestName)
    {
        var type = context.RequestServices.GetRequiredService<RequestTypeCache>().GetType(requestName);

        // Only an attribute declared directly on the type counts, since inherited attributes are
        // not searched; a name the cache cannot resolve gives null.
        var requestAttribute = type?.GetCustomAttribute<UiRequestAttribute>(false);

        // A null Location means the request is available whatever the server location, so the
        // attribute is returned without checking.
        if (requestAttribute is null || requestAttribute.Location is null)
        {
            return requestAttribute;
        }

        var serverLocation = context.RequestServices.GetRequiredService<ServerRuntimeContext>().Location;

        // A request placed elsewhere is treated as absent, so the filter answers 404 and the
        // middleware skips authentication.
        if (!requestAttribute.ExistsOn(serverLocation))
        {
            return null;
        }

        return requestAttribute;
    }
}
