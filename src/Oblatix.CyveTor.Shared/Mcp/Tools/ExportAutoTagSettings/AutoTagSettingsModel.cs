namespace Oblatix.CyveTor.Shared.Mcp.Tools.ExportAutoTagSettings;

/// <summary>
/// A user's auto tag settings as a JSON-serialized string.
/// </summary>
public record AutoTagSettingsModel(int UserId, string Settings);
