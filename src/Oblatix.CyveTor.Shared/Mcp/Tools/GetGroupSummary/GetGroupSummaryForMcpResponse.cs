namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetGroupSummary;

/// <summary>
/// The group summaries table with its time buckets.
/// </summary>
public record GetGroupSummaryForMcpResponse(string? Notes = null, TimeSpan? TotalDuration = null, McpTableModel? TimeBuckets = null, McpTableModel? GroupSummaries = null, TimeSpan? DayStartShift = null, DayOfWeek? FirstDayOfWeek = null);
