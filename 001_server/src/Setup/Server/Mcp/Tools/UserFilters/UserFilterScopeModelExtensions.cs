/*
 * Turns an MCP tool's user filter scope and optional user id list into a UserFilter, rejecting
 * combinations that contradict each other. Only SelectedUsers uses the ids. It resolves them to
 * local ids through McpUserIdResolver, which can also throw for unknown or hidden users.
 */
using ModelContextProtocol;
using Oblatix.CyveTor.Shared.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;

public static class UserFilterScopeModelExtensions
{
    public static async Task<UserFilter> CreateUserFilterAsync(
        this UserFilterScopeModel scope,
        IReadOnlyList<string>? userIds,
        McpUserIdResolver userIdResolver,
        CancellationToken cancellationToken)
    {
        // For CurrentUser and AllUsers even an empty list counts as supplied and is rejected; only
        // null is accepted.
        var hasUserIds = userIds != null;

        switch (scope)
        {
            case UserFilterScopeModel.CurrentUser:
                if (hasUserIds)
                {
                    throw new McpException("userIds must be null when scope is CurrentUser.");
                }

                return UserFilter.CurrentUser;
            case UserFilterScopeModel.AllUsers:
                if (hasUserIds)
                {
                    throw new McpException("userIds must be null when scope is AllUsers.");
                }

                return UserFilter.AllUsers;
            case UserFilterScopeModel.SelectedUsers:
                // Null and empty lists both fail here, before any lookup runs.
                if (userIds == null || userIds.Count == 0)
                {
                    throw new McpException("userIds must have at least one user id when scope is SelectedUsers.");
                }

                var selectedUserIds = await userIdResolver
                    .ResolveAsync(userIds, cancellationToken)
                    .ConfigureAwait(false);

                return UserFilter.Selected(selectedUserIds);
            default:
                // Reached for values outside the enum's named members, such as an integer cast to
                // the enum type.
                throw new McpException($"Unknown user filter scope: {scope}.");
        }
    }
}
