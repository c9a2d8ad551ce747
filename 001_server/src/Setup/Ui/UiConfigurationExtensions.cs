/*
 * Authenticates and authorizes calls that the user interface makes to server request handlers
 * under the ui-api/requests route. The middleware runs first: when a named request's attribute
 * requires access, it authenticates the caller with the default authorization policy, but it
 * always passes the request on. The endpoint filter then resolves the same attribute. It answers
 * 404 when the request is absent, a challenge or 401 when there is no token, and 403 when an
 * operation is missing. Both look up the attribute through the extension that hides requests not
 * deployed at this server's location.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Ipc;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Ui;

public static class UiConfigurationExtensions
{
	public static IApplicationBuilder UseUiRequestsAuthentication(this IApplicationBuilder app)
	{
		return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
	}

	/// <summary>
	/// Registers a set of endpoints used by user interface to call server interface methods.
	/// </summary>
	public static RouteHandlerBuilder MapUiRequests(this IEndpointRouteBuilder endpoints)
	{
		// Every request mapped under this route passes through UiRequestAuthorizationFilter before
		// its handler runs.
		return endpoints.MapRemoteRequests("ui-api/requests").AddEndpointFilter<UiRequestAuthorizationFilter>();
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
		// The route value only exists once routing has matched an endpoint, so the middleware does
		// nothing for unrouted requests.
		if (context.GetRouteValue("requestName") is string requestName)
		{
			if (context.Request.Path.StartsWithSegments("/ui-api/requests"))
			{
				// The authentication outcome is not checked here; access decisions are left to
				// UiRequestAuthorizationFilter.
				await AuthenticateUiRequestAsync(context, requestName); 
			}
		}

		// Called on every path, so requests that skip or fail authentication still reach the
		// endpoint and its filter.
		await _next.Invoke(context);
	}

	private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
	{
		UiRequestAttribute uiRequestAttribute = context.GetUiRequestAttributeOnThisServer(requestName);

		// Unknown requests, requests not deployed here, and anonymous requests skip authentication
		// entirely.
		if (uiRequestAttribute == null || uiRequestAttribute.Access == UiRequestAccess.None)
		{
			return;
		}

		var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
		AuthorizationPolicy policy = await policyProvider.GetDefaultPolicyAsync();
		var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
		// Evaluates authentication for the default policy's schemes; the returned result is not
		// used.
		await policyEvaluator.AuthenticateAsync(policy, context);
	}
}

public class UiRequestAuthorizationFilter : IEndpointFilter
{
	public async ValueTask<object> InvokeAsync(
		EndpointFilterInvocationContext context,
		EndpointFilterDelegate next)
	{
		// A missing route value yields 404 rather than an exception.
		if (context.HttpContext.GetRouteValue("requestName") is not string requestName)
		{
			return Results.NotFound();
		}

		UiRequestAttribute uiRequestAttribute = context.HttpContext.GetUiRequestAttributeOnThisServer(requestName);
		if (uiRequestAttribute == null)
		{
			return Results.NotFound($"Request '{requestName}' not found");
		}

		if (uiRequestAttribute.Access != UiRequestAccess.None)
		{
			var authorizationTokenAccessor = context.HttpContext.RequestServices.GetRequiredService<IAuthorizationTokenAccessor>();
			// When access is required but there is no token, the response depends on the effective
			// authentication type: MultiMethod gets a challenge, and anything else gets 401.
			if (authorizationTokenAccessor.Token == AuthorizationToken.Nothing)
			{
				var effectiveAuthenticationTypeReader = context.HttpContext.RequestServices.GetRequiredService<IEffectiveAuthenticationTypeReader>();
				return effectiveAuthenticationTypeReader.Value == "MultiMethod"
					? Results.Challenge()
					: Results.Unauthorized();
			}

			// Every required operation must be authorized, and the first missing one ends with
			// 403; for Administration, both RemoteAccess and RemoteAdministration are checked.
			foreach (Operation requiredOperation in GetRequiredOperations(uiRequestAttribute.Access))
			{
				if (!authorizationTokenAccessor.Token.IsAuthorized(requiredOperation))
				{
					return Results.Forbid();
				}
			}
		}

		return await next(context);
	}

	/// <summary>
	/// Maps the access level to operations: None gives no operations, Administration gives
	/// RemoteAccess then RemoteAdministration, and any other value gives only RemoteAccess.
	/// </summary>
	private static IEnumerable<Operation> GetRequiredOperations(UiRequestAccess requestAccess)
	{
		if (requestAccess == UiRequestAccess.None)
		{
			yield break;
		}

		yield return Operation.RemoteAccess;

		if (requestAccess == UiRequestAccess.Administration)
		{
			yield return Operation.RemoteAdministration;
		}
	}
}

public static class UiRequestHttpContextExtensions
{
	/// <summary>
	/// Returns request attribute only if current server is allowed to run the request.
	/// </summary>
	public static UiRequestAttribute GetUiRequestAttributeOnThisServer(
		this HttpContext context,
		string requestName)
	{
		UiRequestAttribute uiRequestAttribute = context
			.RequestServices.GetRequiredService<RequestTypeCache>().GetType(requestName)?
			.GetCustomAttribute<UiRequestAttribute>(inherit: false);

		// A null attribute, or one without a location, is returned unchanged, so requests without
		// a location are available on every server.
		if (uiRequestAttribute?.Location == null)
		{
			return uiRequestAttribute;
		}

		var deploymentLocation = context.RequestServices.GetRequiredService<ServerRuntimeContext>().Location;
		// A request restricted to other locations is reported as absent, which the filter turns
		// into 404.
		if (!uiRequestAttribute.ExistsOn(deploymentLocation))
		{
			return null;
		}

		return uiRequestAttribute;
	}
}
