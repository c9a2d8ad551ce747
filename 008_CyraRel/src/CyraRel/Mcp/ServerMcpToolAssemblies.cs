using System.Reflection;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mcp;

namespace Oblatix.CyveTor.Server.Mcp;

/// <summary>
/// Lists both the shared and the server assemblies, so tools in either are found.
/// </summary>
public static class ServerMcpToolAssemblies
{
    /// <summary>
    /// Assemblies scanned for MCP tool, prompt and resource types on the server.
    /// </summary>
    public static McpToolAssemblies All { get; } = new([
        typeof(SharedDesktopConfigurationExtensions).Assembly,
        typeof(ServerConfigurationExtensions).Assembly]);
}
