/*
 * Request carrying the team fields to return and an optional filter expression.
 */
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTeams;

public record GetTeamsForMcpRequest(
   string[] Fields,
   string? Filter = null) :
   IRequest<GetTeamsForMcpResponse>;
