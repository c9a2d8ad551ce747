using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Mcp;

public static class McpSettingsExtensions
{
    /// <summary>
    /// Whether the server offers its MCP endpoint (setting <c>mcp.enabled</c>, on where not set).
    /// </summary>
    public static bool McpEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool?>("mcp.enabled") ?? true;
}
