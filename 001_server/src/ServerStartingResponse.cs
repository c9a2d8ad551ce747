/*
 * Writes the 503 response shared by the temporary starting host and the main pipeline's starting
 * middleware. Refresh polls get the state name as plain text; all other requests get the full
 * starting page.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Hosting.ServerStarting;

public static class ServerStartingResponse
{
    private const string RefreshHeader = "CyveTor-Refresh";

    /// <summary>
    /// Only a header value of exactly "true" counts as a refresh poll.
    /// </summary>
    public static bool IsRefreshRequest(HttpContext context) => context.Request.Headers[RefreshHeader] == "true";

    public static Task WriteAsync(HttpContext context, string state)
    {
        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        if (IsRefreshRequest(context))
        {
            context.Response.ContentType = "text/plain";
            return context.Response.WriteAsync(state);
        }
        context.Response.ContentType = "text/html";
        return context.Response.WriteAsync(ServerStartingResources.Page);
    }
}
