using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetGroups;

/// <summary>
/// The groups (or tag combinations) of the timelines of the users the filter selects.
/// </summary>
public record GetGroupsForMcpRequest(string[] Fields, SummaryTypeModel[]? SummaryTypes, string[]? TimelineKeys, string[]? GroupKeys, string? Filter, UserFilter UserFilter, int MaxRowCount) : IRequest<GetGroupsForMcpResponse>;
