/*
 * Builds the OAuth protected-resource metadata that the MCP authentication handler serves at a
 * fixed well-known path. Each metadata request is answered on its own. When the effective
 * authentication type is MultiMethod, the server's own base URL is named as the authorization
 * server, with /mcp as the resource and mcp:tools as the only scope. Otherwise the request gets a
 * 404. GetMcpResourceMetadataUrl gives the absolute form of the same path.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.AspNetCore.Authentication;
using ModelContextProtocol.Authentication;

namespace Oblatix.CyveTor.Server.Mcp;

public static class McpResourceMetadataConfigurationExtensions
{
    public const string EndpointPath = "/.well-known/oauth-protected-resource/mcp";

    public const string ChallengeParameter = "resource_metadata";

    public static string GetMcpResourceMetadataUrl(this HttpRequest request)
    {
        return request.GetAbsoluteUrl(EndpointPath);
    }

    public static AuthenticationBuilder AddMcpResourceMetadata(
        this AuthenticationBuilder builder,
        IGlobalAppSettingsSnapshot appSnapshot)
    {
        return builder.AddMcp(options =>
        {
            // Kept relative here, while GetMcpResourceMetadataUrl builds the absolute URL of the
            // same path from a request.
            options.ResourceMetadataUri = new Uri(EndpointPath, UriKind.Relative);

            options.Events.OnResourceMetadataRequest = context =>
            {
                var request = context.HttpContext.Request;
                var authenticationScheme = context.HttpContext.RequestServices
                    .GetRequiredService<IEffectiveAuthenticationTypeReader>()
                    .Value;

                string authorizationServerUrl;
                if (authenticationScheme == "MultiMethod")
                {
                    authorizationServerUrl = UriHelper.BuildAbsolute(request.Scheme, request.Host, request.PathBase);
                }
                else
                {
                    // Any other authentication type advertises no authorization server;
                    // HandleResponse stops the handler from writing metadata, so the client sees a
                    // bare 404.
                    context.HttpContext.Response.StatusCode = StatusCodes.Status404NotFound;
                    context.HandleResponse();

                    return Task.CompletedTask;
                }

                context.ResourceMetadata = new ProtectedResourceMetadata
                {
                    Resource = request.GetAbsoluteUrl("/mcp"),
                    AuthorizationServers = { authorizationServerUrl },
                    ScopesSupported = new List<string>
                    {
                        "mcp:tools",
                    },
                };
                return Task.CompletedTask;
            };
        });
    }
}
