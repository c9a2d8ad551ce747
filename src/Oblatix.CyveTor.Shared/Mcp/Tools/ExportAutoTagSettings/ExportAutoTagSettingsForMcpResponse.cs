namespace Oblatix.CyveTor.Shared.Mcp.Tools.ExportAutoTagSettings;

/// <summary>
/// The auto tag settings; null where the user has no auto tag timeline.
/// </summary>
public record ExportAutoTagSettingsForMcpResponse(string? Notes = null, AutoTagSettingsModel[]? AutoTagSettings = null);
