/*
 * Holds the description strings for the teams listing tool: its purpose, field selection, OData
 * filter syntax and the shape of the returned teams and users tables.
 */
namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTeams;

public static class GetTeamsMcpToolDescriptions
{
    public const string Tool = "Returns the list of teams visible to the current user.";
    /// <summary>
    /// Field selectors use a user/ prefix, and any such field adds a memberRefs column linking
    /// teams rows to users table rows.
    /// </summary>
    public const string RequestFields = "Fields to include. Available fields: id, name, externalSourceName, user/id, user/username, user/name, user/displayName, user/email, user/status, user/primaryTeamId. Requesting any user/* field adds a memberRefs column to the teams table containing refs that point to matching rows in the users table. user/id is an opaque string, the value userIds accepts in other tools. user/username is null for a user with no single sign-in name. user/displayName is a computed value: user/name if non-empty, else the user's sign-in name without domain, set even when user/username is null.";
    /// <summary>
    /// The filter text names members/ instead, with any() lambdas, and notes that user ids compare
    /// as strings.
    /// </summary>
    public const string RequestFilter = "OData $filter applied to the teams table. Available fields: id, name, externalSourceName, and members/* against the team's members collection (use the any() lambda operator). Use case-insensitive filtering by default. Examples:\n- id eq 1\n- contains(tolower(name), 'sales')\n- externalSourceName eq 'ActiveDirectory'\n- members/any(m: m/id eq '42') (user ids are strings, compare them as such)\n- members/any(m: m/email eq 'user@example.com')\n- members/any(m: contains(tolower(m/username), 'alice'))\n- members/any(m: m/status eq 'Active') (note: filter uses members/* even though field selectors use user/*)";
    public const string ResponseNotes = "Result notes.";
    public const string ResponseTeams = "Teams table. Columns depend on selected fields.";
    /// <summary>
    /// The users table appears only when a user/ field is requested, matching the memberRefs rule
    /// above.
    /// </summary>
    public const string ResponseUsers = "Users table referenced from the teams table via memberRefs. Emitted only when any user/* field is requested. Includes members of returned teams.";
}
