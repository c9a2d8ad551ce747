/*
 * Defines the users tool's input and output as MCP clients see them, and the Description texts are
 * what a client reads about each parameter. The request keeps scope and ids in client form. The
 * tool turns them into a UserFilter, after which CreateMediatorRequest hands the fields, the
 * filter and that user filter to the query. The response copies the query's Notes and Users
 * unchanged.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Timelines;


namespace Oblatix.CyveTor.Server.Mcp.Tools.GetUsers;


/// <summary>
/// UserScope defaults to CurrentUser, so a call that names no scope is handled as the current-user
/// scope.
/// </summary>
public record GetUsersServerMcpRequest(
    [Description("""
                 Fields to include. Available fields: id, username, name, displayName, email, status, primaryTeamId. id is an opaque string, the value userIds and userId accept in other tools. username is null for a user with no single sign-in name.
                 """)]
    string[] Fields,
    [Description("""
                 OData $filter applied to the users table. Use case-insensitive filtering by default. Examples:
                 - id eq '42' (id is a string, compare it as one)
                 - contains(tolower(username), 'alice')
                 - status eq 'Active'
                 - contains(tolower(email), '@company.example')
                 """)]
    string? Filter = null,
    [Description("""
                 Whose data to include. Defaults to currentUser. currentUser - only data for the current user. allUsers - data for all users the current user is authorized to see. selectedUsers - only data for the user ids listed in userIds.
                 """)]
    UserFilterScopeModel UserScope = UserFilterScopeModel.CurrentUser,
    [Description("""
                 User ids to include, as returned in the id column of a users table. An id is an opaque string: pass it back as is, do not parse it or make one up. Use only when scope is selectedUsers, must include at least one id.
                 """)]
    string[]? UserIds = null
)
{
    /// <summary>
    /// UserScope and UserIds are not passed on here; they reach the query only through the already
    /// built userFilter.
    /// </summary>
    public GetUsersForMcpRequest CreateMediatorRequest(
        UserFilter userFilter
    )
    {
        return new GetUsersForMcpRequest(
            Fields: Fields,
            Filter: Filter,
            UserFilter: userFilter
        );
    }
}

public record GetUsersServerMcpResponse(
    [Description("Result notes.")]
    string? Notes = null,
    [Description("Users table. Columns depend on selected fields.")]
    McpTableModel? Users = null
)
{
    /// <summary>
    /// A field-for-field copy, so an error from the query arrives as Notes with Users left null.
    /// </summary>
    public static GetUsersServerMcpResponse CreateFromMediatorResponse(GetUsersForMcpResponse response)
    {
        return new GetUsersServerMcpResponse(
            response.Notes,
            response.Users
        );
    }
}
