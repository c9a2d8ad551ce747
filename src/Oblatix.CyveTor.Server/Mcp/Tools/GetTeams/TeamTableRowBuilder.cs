using Oblatix.CyveTor.Shared.Mcp.Tools;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTeams;

/// <summary>
/// Builds the teams table rows and, with users included, the users table their member refs point to.
/// </summary>
public class TeamTableRowBuilder(bool includeUsers)
{
    private readonly List<TeamTableRow> _teams = [];
    private readonly UserTableBuilder _users = new();

    public IReadOnlyList<TeamTableRow> Teams => _teams;

    public IReadOnlyList<UserTableRow> Users => _users.Rows;

    public void Add(TeamModel team) =>
        _teams.Add(new TeamTableRow(team, includeUsers ? team.Members.Select(_users.GetRef).ToArray() : null));
}
