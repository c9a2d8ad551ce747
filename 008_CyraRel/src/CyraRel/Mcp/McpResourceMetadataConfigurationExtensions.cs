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
    /// <summary>
    /// Path to the MCP protected-resource metadata document, where the <c>WWW-Authenticate</c>
    /// response header points MCP clients so they can discover how to authenticate.
    /// </summary>
    public const string EndpointPath = "/.well-known/oauth-protected-resource/mcp";

    /// <summary>
    /// Name of the challenge parameter carrying the metadata URL.
    /// </summary>
    public const string ChallengeParameter = "resource_metadata";

    /// <summary>
    /// Absolute URL to the MCP protected-resource metadata document,
    /// computed from the incoming request.
    /// </summary>
    public static string GetMcpResourceMetadataUrl(this HttpRequest request)
        => request.GetAbsoluteUrl(EndpointPath);

    /// <summary>
    /// Registers MCP authentication together with the protected-resource metadata document the
    /// <c>WWW-Authenticate</c> response header points MCP clients to.
    /// </summary>
    /// <remarks>
    /// The metadata document is served only when the effective authentication type is
    /// <c>MultiMethod</c>; otherwise it responds with 404.
    /// </remarks>
    public static AuthenticationBuilder AddMcpResourceMetadata(
        this AuthenticationBuilder builder,
        IGlobalAppSettingsSnapshot appSnapshot)
    {
        return builder.AddMcp(options =>
        {
            // Kept relative to match EndpointPath; GetMcpResourceMetadataUrl builds the absolute
            // form from each request.
            options.ResourceMetadataUri = new Uri(
                relativeOrAbsoluteUri: EndpointPath,
                uriKind: UriKind.Relative);

            options.Events.OnResourceMetadataRequest = context =>
            {
                var request = context.HttpContext.Request;
                // Read on every metadata request rather than once at registration, so the reader's
                // current value decides whether the document is served.
                var authenticationType = context.HttpContext.RequestServices
                    .GetRequiredService<IEffectiveAuthenticationTypeReader>()
                    .Value;

                string authorizationServer;
                if (authenticationType == "MultiMethod")
                {
                    // The authorization server is this same application: scheme, host and path
                    // base of the incoming request, with no path of its own.
                    authorizationServer = UriHelper.BuildAbsolute(request.Scheme, request.Host, request.PathBase);
                }
                else
                {
                    // HandleResponse ends processing here, so the client receives only the 404 and
                    // no metadata document.
                    context.HttpContext.Response.StatusCode = StatusCodes.Status404NotFound;
                    context.HandleResponse();
                    return Task.CompletedTask;
                }

                // Resource is the MCP endpoint itself: stripping the well-known prefix turns
                // "/.well-known/oauth-protected-resource/mcp" into "/mcp", made absolute for this
                // request.
                context.ResourceMetadata = new ProtectedResourceMetadata
                {
                    Resource = request.GetAbsoluteUrl(McpResourceMetadataConfigurationExtensions.EndpointPath.Replace("/.well-known/oauth-protected-resource", "")),
                    AuthorizationServers = { authorizationServer },
                    ScopesSupported = ["mcp:tools"]
                };
                return Task.CompletedTask;
            };
        });
    }
}
