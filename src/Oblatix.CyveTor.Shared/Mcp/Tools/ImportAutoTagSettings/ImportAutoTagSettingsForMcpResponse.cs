namespace Oblatix.CyveTor.Shared.Mcp.Tools.ImportAutoTagSettings;

/// <summary>
/// Notes on the import.
/// </summary>
public record ImportAutoTagSettingsForMcpResponse(string? Notes = null);
