using Oblatix.CyveTor.Shared.Mcp.Tools;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTeams;

/// <summary>
/// The fields the get teams tool accepts.
/// </summary>
public static class GetTeamsRequestFields
{
    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(new[] { "id", "name", "externalSourceName" }.Concat(UserTable.Fields), StringComparer.OrdinalIgnoreCase);
}
