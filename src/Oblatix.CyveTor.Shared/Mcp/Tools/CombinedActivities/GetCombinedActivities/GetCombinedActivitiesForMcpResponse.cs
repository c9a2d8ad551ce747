namespace Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities.GetCombinedActivities;

/// <summary>
/// The combined activities table with the tables it refers to.
/// </summary>
public record GetCombinedActivitiesForMcpResponse(string? Notes = null, McpTableModel? CombinedActivities = null, McpTableModel? Activities = null, McpTableModel? Timelines = null, McpTableModel? Groups = null, McpTableModel? Screenshots = null, McpTableModel? Environments = null);
