namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetAvailableTags;

/// <summary>
/// The available tags table, or notes on why there is none.
/// </summary>
public record GetAvailableTagsForMcpResponse(string? Notes = null, McpTableModel? AvailableTags = null);
