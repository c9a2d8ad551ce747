using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetEnvironments;

/// <summary>
/// The environments (devices) of the users the filter selects.
/// </summary>
public record GetEnvironmentsForMcpRequest(string[] Fields, string? Filter, UserFilter UserFilter) : IRequest<GetEnvironmentsForMcpResponse>;
