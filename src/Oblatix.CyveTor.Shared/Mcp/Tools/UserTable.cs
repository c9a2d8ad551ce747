namespace Oblatix.CyveTor.Shared.Mcp.Tools;

/// <summary>
/// The users table that tools add for their <c>user/*</c> fields, referred to from the main table.
/// </summary>
public static class UserTable
{
    public const string FieldPrefix = "user/";

    public static readonly IReadOnlyList<string> Fields =
        ["user/id", "user/username", "user/name", "user/displayName", "user/email", "user/status", "user/primaryTeamId"];

    public static bool ContainsAnyUserFields(IReadOnlySet<string> fields) =>
        fields.Any(field => field.StartsWith(FieldPrefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The columns for the requested fields, in table order: <c>ref</c> and the requested <c>user/*</c> fields.
    /// </summary>
    public static IEnumerable<string> GetFields(IReadOnlySet<string> fields) =>
        new[] { "ref" }.Concat(Fields.Where(fields.Contains).Select(field => field[FieldPrefix.Length..]));

    public static readonly IReadOnlyDictionary<string, Func<UserTableRow, object?>> FieldSelectors =
        new Dictionary<string, Func<UserTableRow, object?>>(StringComparer.OrdinalIgnoreCase)
        {
            { "ref", row => row.Ref },
            { "id", row => row.User.Id },
            { "username", row => row.User.Username },
            { "name", row => row.User.Name },
            { "displayName", row => row.User.DisplayName },
            { "email", row => row.User.Email },
            { "status", row => row.User.Status.ToString() },
            { "primaryTeamId", row => row.User.PrimaryTeamId },
        };
}
