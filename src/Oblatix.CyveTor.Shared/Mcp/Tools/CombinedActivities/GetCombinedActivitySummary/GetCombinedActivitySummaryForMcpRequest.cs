using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities.GetCombinedActivitySummary;

/// <summary>
/// The total duration of each combination of the selected activity fields over a date range.
/// </summary>
public record GetCombinedActivitySummaryForMcpRequest(FieldToInclude[] Fields, DateOnly FromDate, DateOnly ToDate, SummaryTypeModel[]? SummaryTypes, string[]? TimelineKeys, string[]? GroupKeys, string? Filter, CombinedActivitySummaryGroupByTime? GroupByTime, TimeSpan? MinDuration, int? UserId, int MaxRowCount) : IRequest<GetCombinedActivitySummaryForMcpResponse>;
