/*
 * Holds the policy name string used for MCP tools.
 */
namespace Oblatix.CyveTor.Server.Mcp;

public static class McpPolicyNames
{
    public const string McpTools = "McpTools";
}
