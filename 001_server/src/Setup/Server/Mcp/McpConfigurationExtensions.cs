using Autofac;
using Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mcp;
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using Oblatix.CyveTor.Shared.Mcp.Tools.SearchHelpDocs;
using Oblatix.CyveTor.Shared.Mcp.Tools.UserFilters;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Mcp;

/// <summary>
/// Registers the server MCP services in the container and wires up the HTTP endpoint, middleware
/// and protected-resource metadata.
/// </summary>
public static class McpConfigurationExtensions
{
    public static ContainerBuilder RegisterServerMcp(this ContainerBuilder builder)
    {
        // Scoped per lifetime scope, so each request gets its own mediator and resolver, both tied
        // to that request's current user.
        builder
            .RegisterType<LocalMcpMediator>()
            .As<IMcpMediator>()
            .InstancePerLifetimeScope();

        builder
            .RegisterType<McpUserIdResolver>()
            .InstancePerLifetimeScope();

        return builder;
    }

    /// <summary>
    /// Registers the server MCP endpoint and tools. No-op when MCP is disabled in settings.
    /// </summary>
    public static IServiceCollection AddServerMcp(
        this IServiceCollection services,
        IGlobalAppSettingsSnapshot appSnapshot)
    {
        // The setting is read once, when services are built, so changing it takes effect only on
        // restart.
        if (!appSnapshot.McpEnabled())
        {
            return services;
        }

        services
            .AddAuthentication()
            .AddMcpResourceMetadata(appSnapshot);

        services
            .AddMcpServer()
            .WithHttpTransport(options => options.Stateless = true)
            .WithToolsFrom(ServerMcpToolAssemblies.All);

        return services;
    }

    /// <summary>
    /// Coerces <c>application/octet-stream</c> request bodies to <c>application/json</c>
    /// for incoming MCP requests. The ModelContextProtocol validator rejects unknown
    /// content types outright (returning a JSON-RPC invalid-request envelope), but
    /// some clients (notably Claude Code) POST declared <c>octet-stream</c> bodies.
    /// The body bytes are unchanged, so the downstream JSON parser still works.
    /// </summary>
    public static IApplicationBuilder UseMcpContentTypeHandling(this IApplicationBuilder app)
    {
        // Resolved from the root provider when the pipeline is built, not per request.
        var appSnapshot = app.ApplicationServices.GetRequiredService<IGlobalAppSettingsSnapshot>();
        if (!appSnapshot.McpEnabled())
        {
            return app;
        }

        // Must be added before the MCP endpoint runs, or the endpoint sees the original content
        // type.
        app.Use(async (context, next) =>
        {
            // Only an exact match is rewritten; a value with parameters such as a charset passes
            // through unchanged.
            if (context.Request.IsMcpRequest() &&
                context.Request.ContentType == "application/octet-stream")
            {
                context.Request.ContentType = "application/json";
            }

            await next();
        });

        return app;
    }

    /// <summary>
    /// Maps the MCP Streamable HTTP endpoint. Requires <c>Authentication</c> middleware
    /// to be configured before this call. The GET probe returns 405 because the server
    /// is in stateless mode and discovery clients should fall back per spec.
    /// No-op when MCP is disabled in settings.
    /// </summary>
    public static IEndpointRouteBuilder MapMcpEndpoints(this IEndpointRouteBuilder endpoints)
    {
        var appSnapshot = endpoints.ServiceProvider.GetRequiredService<IGlobalAppSettingsSnapshot>();
        if (!appSnapshot.McpEnabled())
        {
            return endpoints;
        }

        // The POST endpoint and the GET probe use the same policy, so an unauthenticated probe
        // gets a challenge rather than 405.
        endpoints
            .MapMcp("/mcp")
            .RequireAuthorization("McpTools");

        endpoints
            .MapGet("/mcp", async context =>
            {
                context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                await context.Response.CompleteAsync();
            })
            .RequireAuthorization("McpTools");

        return endpoints;
    }
}
