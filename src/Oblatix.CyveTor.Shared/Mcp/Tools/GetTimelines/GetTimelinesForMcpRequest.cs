using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetTimelines;

/// <summary>
/// The timelines of the users the filter selects.
/// </summary>
public record GetTimelinesForMcpRequest(string[] Fields, string? Filter, UserFilter UserFilter) : IRequest<GetTimelinesForMcpResponse>;
