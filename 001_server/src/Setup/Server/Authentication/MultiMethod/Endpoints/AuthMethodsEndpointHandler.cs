using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;

/// <summary>
/// The /.well-known/auth-methods endpoint handler. It lists the offered sign-in methods in multi-method deployments
/// and answers Not Found otherwise.
/// </summary>
public static class AuthMethodsEndpointHandler
{
    public const string EndpointPath = "/.well-known/auth-methods";

    public static IResult Handle(HttpContext context)
    {
        // Deployments without multi-method sign-in answer Not Found, so the endpoint looks absent
        // rather than empty.
        if (!context.IsMultiMethod())
        {
            return Results.NotFound();
        }

        var registry = context.RequestServices.GetRequiredService<AuthMethodRegistry>();
        var settings = context.RequestServices.GetRequiredService<GlobalAppSettings>()
            .GetSnapshot();

        // The registry picks the listed methods from the settings snapshot taken just above.
        var resource = registry.GetDiscoveryResource(settings);
        return Results.Json(resource, JsonOptions.Default);
    }
}
