/*
 * Wires the multi-method endpoints into the pipeline. A middleware branch ends OpenIddict and
 * Entra callback requests with 404 whenever the effective type is not "MultiMethod", before later
 * middleware sees them. The endpoint map registers the authorize, token, discovery and two sign-in
 * routes. Each route is marked anonymous so no authorization policy blocks it.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;


namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;


public static class MultiMethodEndpointsConfigurationExtensions
{
	/// <summary>
	/// The predicate reads Value on each request, so the gate follows the current effective type.
	/// </summary>
	public static IApplicationBuilder UseMultiMethodEndpointsGate(
		this IApplicationBuilder app,
		IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader
	)
		=> app.UseWhen(context =>
				effectiveAuthenticationTypeReader.Value is not "MultiMethod"
					&& IsPathAnsweredInsideAuthentication(context.Request.Path),
			branch => branch.Run(
				context =>
				{
					context.Response.StatusCode = StatusCodes.Status404NotFound;
					return Task.CompletedTask;
				}
			)
		);

	public static void MapMultiMethodEndpoints(this IEndpointRouteBuilder endpoints)
	{
		endpoints.MapGet(
				AuthorizationEndpointHandler.EndpointPath,
				AuthorizationEndpointHandler.HandleAsync
			)
			.AllowAnonymous();
		endpoints.MapPost(
				"connect/token",
				TokenEndpointHandler.HandleAsync
			)
			.AllowAnonymous();
		endpoints.MapGet(
				AuthMethodsEndpointHandler.EndpointPath,
				AuthMethodsEndpointHandler.Handle
			)
			.AllowAnonymous();
		endpoints.MapGet(
				"/sign-in/windows",
				WindowsSignInEndpointHandler.HandleAsync
			)
			.AllowAnonymous();
		endpoints.MapGet(
				"/sign-in/entra",
				EntraSignInEndpointHandler.HandleAsync
			)
			.AllowAnonymous();
	}

	/// <summary>
	/// StartsWithSegments matches whole segments, so "/connect/token" is gated but "/connector" is
	/// not. The callback is compared exactly and ignoring case, so "/sign-in/entra/callback/x"
	/// passes through.
	/// </summary>
	private static bool IsPathAnsweredInsideAuthentication(PathString path)
		=> path.StartsWithSegments("/connect")
			|| path.StartsWithSegments("/.well-known/openid-configuration")
			|| path.StartsWithSegments("/.well-known/oauth-authorization-server")
			|| path.StartsWithSegments("/.well-known/jwks")
			|| path.Equals("/sign-in/entra/callback", StringComparison.OrdinalIgnoreCase);
}
