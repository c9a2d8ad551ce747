/*
 * Holds shared parameter descriptions for user scoping in tools.
 */
namespace Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;

public static class UserFilterDescriptions
{
    /// <summary>
    /// Scope text defaults to currentUser and ties userIds to the selectedUsers value, matching the
    /// members of UserFilterScopeModel.
    /// </summary>
    public const string Scope = "Whose data to include. Defaults to currentUser. currentUser - only data for the current user. allUsers - data for all users the current user is authorized to see. selectedUsers - only data for the user ids listed in userIds.";
    /// <summary>
    /// UserIds requires at least one id when scope is selectedUsers.
    /// </summary>
    public const string UserIds = "User ids to include, as returned in the id column of a users table. An id is an opaque string: pass it back as is, do not parse it or make one up. Use only when scope is selectedUsers, must include at least one id.";
    public const string UserId = "User id whose data to return, as returned in the id column of a users table. An id is an opaque string: pass it back as is, do not parse it or make one up. Defaults to the current user when not specified.";
}
