using System.ComponentModel;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTeams;

/// <summary>
/// The arguments of the get teams tool.
/// </summary>
public record GetTeamsServerMcpRequest(
    [property: Description(GetTeamsMcpToolDescriptions.RequestFields)] string[] Fields,
    [property: Description(GetTeamsMcpToolDescriptions.RequestFilter)] string? Filter = null)
{
    public GetTeamsForMcpRequest CreateMediatorRequest() => new(Fields, Filter);
}
