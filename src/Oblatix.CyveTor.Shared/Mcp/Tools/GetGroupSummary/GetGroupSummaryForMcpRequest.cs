using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetGroupSummary;

/// <summary>
/// The total duration of each group of a summary type over a date range, optionally per time bucket.
/// </summary>
public record GetGroupSummaryForMcpRequest(string[] Fields, DateOnly FromDate, DateOnly ToDate, SummaryTypeModel SummaryType, string[]? TimelineKeys, string[]? GroupKeys, GroupByTimeModel? GroupByTime, TimeSpan? MinTotalDuration, UserFilter UserFilter, int MaxRowCount) : IRequest<GetGroupSummaryForMcpResponse>;
