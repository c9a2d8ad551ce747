/*
 * Turns an optional MCP user filter into the users to read. By default that is the current user
 * alone; otherwise it is all visible users or the listed ones, as narrowed by the visibility
 * checker.
 */
using Oblatix.CyveTor.Server.Users.Filtering;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.UserFilters;

/// <summary>
/// Reads the users an MCP user filter selects, limited to those the current user may see.
/// </summary>
public class McpUserFilterReader(IUserAccessor userAccessor, VisibleUsersChecker visibleUsersChecker)
{
    public async Task<ServerUser[]> GetUsersAsync(UserFilter? userFilter, CancellationToken cancellationToken)
    {
        // A filter that neither asks for all users nor lists ids is treated the same as no filter.
        if (userFilter == null || (!userFilter.IncludesAllUsers && userFilter.UserIds == null))
        {
            return [userAccessor.User];
        }

        // A non-null id list wins over IncludesAllUsers; all visible users are read only when the
        // list is null.
        return userFilter.UserIds == null
            ? await visibleUsersChecker.GetAllUsersVisibleToCurrentUserAsync(cancellationToken).ConfigureAwait(false)
            : await visibleUsersChecker.GetUsersVisibleToCurrentUserAsync(userFilter.UserIds.ToArray(), cancellationToken).ConfigureAwait(false);
    }
}
