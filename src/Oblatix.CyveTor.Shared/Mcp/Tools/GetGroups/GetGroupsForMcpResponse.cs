namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetGroups;

/// <summary>
/// The groups table and, for timeline fields, the timelines table it refers to.
/// </summary>
public record GetGroupsForMcpResponse(string? Notes = null, McpTableModel? Groups = null, McpTableModel? Timelines = null);
