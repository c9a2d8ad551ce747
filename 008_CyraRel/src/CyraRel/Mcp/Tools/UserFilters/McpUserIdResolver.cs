using Oblatix.CyveTor.Server.Users.Filtering;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using ModelContextProtocol;

namespace Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;

/// <summary>
/// Maps MCP-facing user ids to the internal integer user ids used by the rest of the application.
/// </summary>
public class McpUserIdResolver(
    IUserAccessor userAccessor,
    UserCache userCache,
    VisibleUsersChecker visibleUsersChecker)
{
    /// <summary>
    /// Resolves a (nullable) MCP-facing user id into an internal user id.
    /// </summary>
    /// <returns>The internal user id, or <c>null</c> if <paramref name="userId"/> is <c>null</c>.</returns>
    /// <exception cref="McpException"><paramref name="userId"/> is empty or refers to an unknown user.</exception>
    public async Task<int?> ResolveAsync(string? userId, CancellationToken cancellationToken)
    {
        // Null means no user was given and is not an error; an empty or blank string is rejected
        // below.
        if (userId is null)
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new McpException("User id must not be empty.");
        }

        var match = await LookUpAsync([userId], cancellationToken).ConfigureAwait(false);
        if (!match.TryGetValue(userId, out int resolved))
        {
            throw new McpException($"Unknown user id: {userId}.");
        }

        return resolved;
    }

    /// <summary>
    /// Resolves MCP-facing user ids into internal user ids:
    /// throws <see cref="McpException"/> if any id is empty or does not match an existing user.
    /// </summary>
    public async Task<int[]> ResolveAsync(IReadOnlyList<string> userIds, CancellationToken cancellationToken)
    {
        // A single blank entry fails the whole call before any lookup is made.
        if (userIds.Any(string.IsNullOrWhiteSpace))
        {
            throw new McpException("User ids must not be null or empty.");
        }

        // Normalize the id list: De-duplicate (preferring first position) and skip lookup entirely if empty
        var distinctIds = userIds.Distinct(StringComparer.Ordinal).ToArray();
        if (distinctIds.Length == 0)
        {
            return [];
        }

        var userIdById = await LookUpAsync(distinctIds, cancellationToken).ConfigureAwait(false);
        string[] unknownIds = distinctIds.Where(a => !userIdById.ContainsKey(a)).ToArray();
        if (unknownIds.Length != 0)
        {
            throw new McpException($"Unknown user ids: {string.Join(", ", unknownIds)}.");
        }

        // Output follows first occurrence and drops duplicates, e.g. ["b", "a", "b"] gives the ids
        // of b then a.
        return distinctIds.Select(a => userIdById[a]).ToArray();
    }

    private async Task<Dictionary<string, int>> LookUpAsync(string[] ids, CancellationToken cancellationToken)
    {
        var users = await GetVisibleUsersAsync(ids, cancellationToken).ConfigureAwait(false);
        return users.ToDictionary(a => a.GetMcpUserId(), a => a.UserId, StringComparer.Ordinal);
    }

    private async Task<ServerUser[]> GetVisibleUsersAsync(string[] ids, CancellationToken cancellationToken)
    {
        // Check the current user first so we avoid the relatively expensive visibility check in the majority of cases
        ServerUser currentUser = userAccessor.User;
        string currentUserId = currentUser.GetMcpUserId();
        // The current user is always returned and never goes through the visibility check.
        string[] nonCurrentUserIds = ids.Where(a => a != currentUserId).ToArray();
        if (nonCurrentUserIds.Length == 0)
        {
            return [currentUser];
        }

        await userCache.WaitUntilPopulatedAsync(cancellationToken).ConfigureAwait(false);
        // Ids missing from the cache are dropped here and are reported as unknown by the callers.
        int[] legacyUserIds = nonCurrentUserIds.Select(FindCachedUser).OfType<ServerUser>().Select(a => a.UserId).ToArray();
        if (legacyUserIds.Length == 0)
        {
            return [currentUser];
        }

        var visibleOtherUsers = await visibleUsersChecker.GetUsersVisibleToCurrentUserAsync(legacyUserIds, cancellationToken).ConfigureAwait(false);
        // DistinctBy keeps the current user from appearing twice if the checker also returns it,
        // which would make ToDictionary in LookUpAsync throw on a duplicate key.
        return visibleOtherUsers
            .Append(currentUser)
            .DistinctBy(a => a.UserId)
            .ToArray();
    }

    private ServerUser? FindCachedUser(string id)
    {
        ServerUser? user = ParseLegacyUserId(id) is { } legacyUserId ? userCache.Get(legacyUserId) : userCache.GetByUserKey(id);
        // The match must be exact, so an id that finds a user through the legacy path but whose
        // MCP id differs is treated as unknown.
        return user?.GetMcpUserId() == id ? user : null;
    }

    /// <summary>
    /// Only canonical integers count as legacy ids: NumberStyles.None rejects signs and whitespace,
    /// and the round trip rejects "007", which parses to 7 but prints as "7".
    /// </summary>
    private static int? ParseLegacyUserId(string id)
        => int.TryParse(id, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int result)
            && result.ToString(System.Globalization.CultureInfo.InvariantCulture) == id
                ? result
                : null;
}
