/*
 * Matches /mcp and paths below it such as /mcp/x, but not /mcpx, ignoring letter case.
 */
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Mcp;

public static class McpHttpRequestExtensions
{
    public static bool IsMcpRequest(this HttpRequest request)
    {
        return request.Path.StartsWithSegments(new PathString("/mcp"), StringComparison.OrdinalIgnoreCase);
    }
}
