using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetTimelineAndSummaryTypes;

/// <summary>
/// The timeline types and summary types of the timelines of the users the filter selects.
/// </summary>
public record GetTimelineAndSummaryTypesForMcpRequest(UserFilter UserFilter) : IRequest<GetTimelineAndSummaryTypesForMcpResponse>;
