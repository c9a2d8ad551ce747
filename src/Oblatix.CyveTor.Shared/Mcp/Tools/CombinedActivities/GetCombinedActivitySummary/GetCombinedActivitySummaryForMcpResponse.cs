namespace Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities.GetCombinedActivitySummary;

/// <summary>
/// The combined activity summaries table with the tables it refers to.
/// </summary>
public record GetCombinedActivitySummaryForMcpResponse(string? Notes = null, TimeSpan? TotalDuration = null, McpTableModel? CombinedActivitySummaries = null, McpTableModel? Activities = null, McpTableModel? Timelines = null, McpTableModel? Groups = null, McpTableModel? TimeBuckets = null, TimeSpan? DayStartShift = null, DayOfWeek? FirstDayOfWeek = null);
