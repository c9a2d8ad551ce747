namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTeams;

/// <summary>
/// A row of the teams table: the team and the users-table refs of its members (null without user fields).
/// </summary>
public record TeamTableRow(TeamModel Team, int[]? MemberRefs);
