/*
 * Turns an MCP user-filter scope and an optional list of user ids into a UserFilter. Ids are
 * allowed only with SelectedUsers, and the resolver maps them to internal ids.
 */
using Oblatix.CyveTor.Shared.Timelines;
using ModelContextProtocol;

namespace Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;

public static class UserFilterScopeModelExtensions
{
    public static async Task<UserFilter> CreateUserFilterAsync(this UserFilterScopeModel scope,
        IReadOnlyList<string>? userIds, McpUserIdResolver userIdResolver, CancellationToken cancellationToken)
    {
        // Only presence counts here: an empty list still counts as supplied, so CurrentUser or
        // AllUsers with [] throws.
        bool hasUserIds = userIds is not null;
        switch (scope)
        {
            case UserFilterScopeModel.CurrentUser:
            {
                if (hasUserIds)
                {
                    throw new McpException($"{nameof(userIds)} must be null when scope is {nameof(UserFilterScopeModel.CurrentUser)}.");
                }

                return UserFilter.CurrentUser;
            }

            case UserFilterScopeModel.AllUsers:
            {
                if (hasUserIds)
                {
                    throw new McpException($"{nameof(userIds)} must be null when scope is {nameof(UserFilterScopeModel.AllUsers)}.");
                }

                return UserFilter.AllUsers;
            }

            case UserFilterScopeModel.SelectedUsers:
            {
                // Null and empty both fail here, before any lookup; the resolver then rejects
                // blank or unknown ids and removes duplicates.
                if (userIds is null || userIds.Count == 0)
                {
                    throw new McpException($"{nameof(userIds)} must have at least one user id when scope is {nameof(UserFilterScopeModel.SelectedUsers)}.");
                }

                int[] resolvedIds = await userIdResolver.ResolveAsync(userIds, cancellationToken).ConfigureAwait(false);
                return UserFilter.Selected(resolvedIds);
            }

            default:
                // Reached by enum values outside the three named members, such as an out-of-range
                // cast integer.
                throw new McpException($"Unknown user filter scope: {scope}.");
        }
    }
}
