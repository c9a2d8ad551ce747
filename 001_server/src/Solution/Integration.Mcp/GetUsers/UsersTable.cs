/*
 * Picks and reads user columns: GetFields keeps the known requested names in a fixed order, and
 * FieldSelectors reads each one's value from a UserModel.
 */
namespace Oblatix.CyveTor.Server.Mcp.Tools.GetUsers;

public static class UsersTable
{
    /// <summary>
    /// Output follows this fixed order, not the input's; unknown names are dropped, and case
    /// matching rests on the passed set's comparer.
    /// </summary>
    public static IEnumerable<string> GetFields(IReadOnlySet<string> fields)
    {
        if (fields.Contains("id"))
            yield return "id";
        if (fields.Contains("username"))
            yield return "username";
        if (fields.Contains("name"))
            yield return "name";
        if (fields.Contains("displayName"))
            yield return "displayName";
        if (fields.Contains("email"))
            yield return "email";
        if (fields.Contains("status"))
            yield return "status";
        if (fields.Contains("primaryTeamId"))
            yield return "primaryTeamId";
    }

    /// <summary>
    /// Lookups here ignore case; status is written out as its enum name text rather than a number.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Func<UserModel, object?>> FieldSelectors =
        new Dictionary<string, Func<UserModel, object?>>(StringComparer.OrdinalIgnoreCase)
        {
            { "id", u => u.Id },
            { "username", u => u.Username },
            { "name", u => u.Name },
            { "displayName", u => u.DisplayName },
            { "email", u => u.Email },
            { "status", u => u.Status.ToString() },
            { "primaryTeamId", u => u.PrimaryTeamId },
        };
}
