/*
 * Holds the root-relative base path string used for MCP.
 */
namespace Oblatix.CyveTor.Server.Mcp;

public static class McpPath
{
    public const string Base = "/mcp";
}
