using System.Reflection;
using Oblatix.CyveTor.Shared.Mcp;

namespace Oblatix.CyveTor.Server.Mcp;

/// <summary>
/// Assemblies containing [McpServerTool] types advertised by the server MCP endpoint.
/// </summary>
public static class ServerMcpToolAssemblies
{
    /// <summary>
    /// Tool types are picked up only from these two assemblies; a tool in any other assembly is not
    /// advertised until it is listed here.
    /// </summary>
    public static McpToolAssemblies All { get; } = new(
    [
        typeof(Shared.SharedDesktopConfigurationExtensions).Assembly,
        typeof(ServerConfigurationExtensions).Assembly,
    ]);
}
