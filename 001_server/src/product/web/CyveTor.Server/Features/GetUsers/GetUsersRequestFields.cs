/*
 * Names the columns the users query accepts. All is compared ignoring case, so validation accepts
 * "ID" or "Email" as readily as the names written here.
 */
namespace Oblatix.CyveTor.Server.Mcp.Tools.GetUsers;


public static class GetUsersRequestFields
{
    public const string Id = "id";
    public const string Username = "username";
    public const string Name = "name";
    public const string DisplayName = "displayName";
    public const string Email = "email";
    public const string Status = "status";
    public const string PrimaryTeamId = "primaryTeamId";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        Id,
        Username,
        Name,
        DisplayName,
        Email,
        Status,
        PrimaryTeamId,
    };
}
