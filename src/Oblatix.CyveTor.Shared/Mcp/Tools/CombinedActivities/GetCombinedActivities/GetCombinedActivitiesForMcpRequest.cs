using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities.GetCombinedActivities;

/// <summary>
/// The activities of a user's (null: the current user's) timelines over a time range, combined where they overlap.
/// </summary>
public record GetCombinedActivitiesForMcpRequest(FieldToInclude[] Fields, string FromTime, string ToTime, SummaryTypeModel[]? SummaryTypes, string[]? TimelineKeys, string[]? GroupKeys, string? Filter, int? UserId, int MaxRowCount, bool IncludeDrafts) : IRequest<GetCombinedActivitiesForMcpResponse>;
