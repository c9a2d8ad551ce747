namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetTimelines;

/// <summary>
/// The timelines table with the environments and users tables it refers to.
/// </summary>
public record GetTimelinesForMcpResponse(string? Notes = null, McpTableModel? Timelines = null, McpTableModel? Environments = null, McpTableModel? Users = null);
