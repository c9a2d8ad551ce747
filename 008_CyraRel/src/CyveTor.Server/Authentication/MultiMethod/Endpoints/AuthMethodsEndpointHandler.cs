/*
 * Answers the auth-methods discovery request with 404 unless the effective authentication type is
 * "MultiMethod". Otherwise it returns the registry's discovery resource, built from a global
 * settings snapshot read on each request, as JSON with the shared options.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Authentication.MultiMethod;

using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;


/// <summary>Serves the auth-methods discovery document at <c>/.well-known/auth-methods</c>.</summary>
public static class AuthMethodsEndpointHandler
{
	public const string EndpointPath = "/.well-known/auth-methods";

	public static IResult Handle(HttpContext context)
		=> context.IsMultiMethod() is false
			? Results.NotFound()
			: Results.Json(
				context.RequestServices.GetRequiredService<AuthMethodRegistry>()
					.GetDiscoveryResource(context.RequestServices.GetRequiredService<GlobalAppSettings>().GetSnapshot()),
				JsonOptions.Default
			);
}
