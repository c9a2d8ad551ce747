namespace Oblatix.CyveTor.Server;

/// <summary>
/// Marks the server's assembly, whose MCP tools the server's MCP endpoint offers.
/// </summary>
public static class ServerConfigurationExtensions;
