/*
 * Picks the teams table columns from the requested fields in the fixed order id, name,
 * externalSourceName. memberRefs follows when any user field is requested. Each column is mapped,
 * case-insensitively, to its value in a team row.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTeams;

/// <summary>
/// The columns of the teams table: the requested team fields and <c>memberRefs</c> where user fields are requested.
/// </summary>
public static class TeamsTable
{
    public static IEnumerable<string> GetFields(IReadOnlySet<string> fields)
    {
        foreach (var field in new[] { "id", "name", "externalSourceName" })
        {
            if (fields.Contains(field))
            {
                yield return field;
            }
        }

        // Example: the fields name plus any user field give the columns name and memberRefs.
        if (UserTable.ContainsAnyUserFields(fields))
        {
            yield return "memberRefs";
        }
    }

    public static readonly IReadOnlyDictionary<string, Func<TeamTableRow, object?>> FieldSelectors =
        new Dictionary<string, Func<TeamTableRow, object?>>(StringComparer.OrdinalIgnoreCase)
        {
            { "id", row => row.Team.Id },
            { "name", row => row.Team.Name },
            { "externalSourceName", row => row.Team.ExternalSourceName },
            { "memberRefs", row => row.MemberRefs },
        };
}
