namespace Oblatix.CyveTor.Shared;

/// <summary>
/// Marks the assembly of the shared (desktop and server) code, whose MCP tools the server's MCP endpoint offers.
/// </summary>
public static class SharedDesktopConfigurationExtensions;
