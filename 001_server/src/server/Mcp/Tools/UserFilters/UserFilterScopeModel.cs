/*
 * Lists user scopes for tools; CurrentUser is zero, the default value.
 */
namespace Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;

public enum UserFilterScopeModel
{
    CurrentUser,
    AllUsers,
    SelectedUsers
}
