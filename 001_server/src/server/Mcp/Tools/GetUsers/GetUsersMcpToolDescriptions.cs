/*
 * Holds the description strings for the users listing tool, covering selectable fields, OData
 * filter examples and the response table.
 */
namespace Oblatix.CyveTor.Server.Mcp.Tools.GetUsers;

public static class GetUsersMcpToolDescriptions
{
    public const string Tool = "Returns the list of users visible to the current user.";
    /// <summary>
    /// The fields text calls id an opaque string that other tools accept in userIds and userId.
    /// </summary>
    public const string RequestFields = "Fields to include. Available fields: id, username, name, displayName, email, status, primaryTeamId. id is an opaque string, the value userIds and userId accept in other tools. username is null for a user with no single sign-in name.";
    /// <summary>
    /// Filter examples quote id because it is a string.
    /// </summary>
    public const string RequestFilter = "OData $filter applied to the users table. Use case-insensitive filtering by default. Examples:\n- id eq '42' (id is a string, compare it as one)\n- contains(tolower(username), 'alice')\n- status eq 'Active'\n- contains(tolower(email), '@company.example')";
    public const string ResponseNotes = "Result notes.";
    public const string ResponseUsers = "Users table. Columns depend on selected fields.";
}
