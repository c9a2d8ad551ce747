/*
 * Describes the group summary tool's output and builds it from the mediator response. Every field
 * is nullable and defaults to null, so any subset of the fields may be filled.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetGroupSummary;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetGroupSummary;

public record GetGroupSummaryServerMcpResponse(
    [Description("Result notes.")]
    string? Notes = null,
    [Description("Total duration of all groups.")]
    TimeSpan? TotalDuration = null,
    [Description("Time buckets table. Each date represents bucket interval start date. Columns: ref, date, totalDuration.")]
    McpTableModel? TimeBuckets = null,
    [Description("Summary table. Returns summaries ordered descending by time bucket (if any), then descending by duration. When groupByTime is specified, timeBucketRef column is also included.")]
    McpTableModel? GroupSummaries = default,
    [Description("Day start shift applied to time buckets, if any.")]
    TimeSpan? DayStartShift = null,
    [Description("First day of the week, if grouping by week.")]
    DayOfWeek? FirstDayOfWeek = null)
{
    /// <summary>
    /// Copies the mediator response field by field, in this record's positional order. A field
    /// added to either type must also be added here, or it will not appear in the tool's output.
    /// </summary>
    public static GetGroupSummaryServerMcpResponse CreateFromMediatorResponse(
        GetGroupSummaryForMcpResponse response) =>
        new(
            response.Notes,
            response.TotalDuration,
            response.TimeBuckets,
            response.GroupSummaries,
            response.DayStartShift,
            response.FirstDayOfWeek);
}
