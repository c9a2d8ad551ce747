/*
 * Maps user ids sent by MCP clients to local integer user ids, but only for users the current user
 * may see. Both ResolveAsync overloads go through LookUpAsync, which keys visible users by their
 * MCP id. GetVisibleUsersAsync always includes the current user. For any other id it waits for the
 * user cache, finds cached users by stable key or numeric legacy id, and filters them through the
 * visibility checker. Ids left out of the dictionary, whether absent or hidden, are reported as
 * unknown.
 */
using System.Globalization;
using Oblatix.CyveTor.Server.Users.Filtering;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using ModelContextProtocol;

namespace Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;

/// <summary>
/// Resolves stable MCP user ids to local user ids, lenient to legacy server ids —
/// see <see cref="Shared.Users.McpUserIdExtensions.GetMcpUserId"/>.
/// </summary>
public class McpUserIdResolver
{
    private readonly IUserAccessor _userAccessor;
    private readonly UserCache _userCache;
    private readonly VisibleUsersChecker _visibleUsersChecker;

    public McpUserIdResolver(
        IUserAccessor userAccessor,
        UserCache userCache,
        VisibleUsersChecker visibleUsersChecker)
    {
        _userAccessor = userAccessor;
        _userCache = userCache;
        _visibleUsersChecker = visibleUsersChecker;
    }

    public async Task<int?> ResolveAsync(string? userId, CancellationToken cancellationToken)
    {
        // Null means no user was asked for and is not an error, while blank text is.
        if (userId == null)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new McpException("User id must not be empty.");
        }

        var userIdById = await LookUpAsync([userId], cancellationToken).ConfigureAwait(false);
        if (!userIdById.TryGetValue(userId, out var localUserId))
        {
            throw new McpException($"Unknown user id: {userId}.");
        }

        return localUserId;
    }

    public async Task<int[]> ResolveAsync(IReadOnlyList<string> userIds, CancellationToken cancellationToken)
    {
        if (userIds.Any(string.IsNullOrWhiteSpace))
        {
            throw new McpException("User ids must not be null or empty.");
        }

        // Duplicates are removed before lookup, so the result holds one local id per distinct
        // input id and can be shorter than the input.
        var distinctIds = userIds.Distinct(StringComparer.Ordinal).ToArray();
        // Only reached for an empty list, since blank entries were already rejected above.
        if (distinctIds.Length == 0)
        {
            return [];
        }

        var userIdById = await LookUpAsync(distinctIds, cancellationToken).ConfigureAwait(false);
        // All unknown ids are gathered first, so one exception names every one of them.
        var unknownIds = distinctIds.Where(id => !userIdById.ContainsKey(id)).ToArray();
        if (unknownIds.Length > 0)
        {
            throw new McpException($"Unknown user ids: {string.Join(", ", unknownIds)}.");
        }

        return distinctIds.Select(id => userIdById[id]).ToArray();
    }

    private async Task<Dictionary<string, int>> LookUpAsync(
        string[] ids,
        CancellationToken cancellationToken)
    {
        var users = await GetVisibleUsersAsync(ids, cancellationToken).ConfigureAwait(false);

        return users.ToDictionary(
            user => user.GetMcpUserId(),
            user => user.UserId,
            StringComparer.Ordinal);
    }

    private async Task<ServerUser[]> GetVisibleUsersAsync(
        string[] ids,
        CancellationToken cancellationToken)
    {
        var currentUser = _userAccessor.User;
        var currentUserId = currentUser.GetMcpUserId();

        // When every requested id is the current user's, the cache wait and visibility check are
        // skipped.
        var otherIds = ids.Where(id => id != currentUserId).ToArray();
        if (otherIds.Length == 0)
        {
            return [currentUser];
        }

        await _userCache.WaitUntilPopulatedAsync(cancellationToken).ConfigureAwait(false);

        var candidateUserIds = otherIds
            .Select(FindCachedUser)
            .OfType<ServerUser>()
            .Select(user => user.UserId)
            .ToArray();

        if (candidateUserIds.Length == 0)
        {
            // None of the other ids matched a cached user; the current user is still returned so
            // that its own id can resolve.
            return [currentUser];
        }

        var visibleUsers = await _visibleUsersChecker
            .GetUsersVisibleToCurrentUserAsync(candidateUserIds, cancellationToken)
            .ConfigureAwait(false);

        // DistinctBy drops a second copy of the current user if the checker also returned it,
        // keeping keys unique for ToDictionary.
        return visibleUsers
            .Append(currentUser)
            .DistinctBy(user => user.UserId)
            .ToArray();
    }

    /// <summary>
    /// Finds a cached user matching the id as either the stable user key or a legacy
    /// numeric server user id, so clients holding either form resolve.
    /// </summary>
    private ServerUser? FindCachedUser(string id)
    {
        var user = ParseLegacyUserId(id) is { } legacyId
            ? _userCache.Get(legacyId)
            : _userCache.GetByUserKey(id);

        // A user found by either lookup is kept only when its MCP id equals the given text
        // exactly; otherwise null is returned.
        return user?.GetMcpUserId() == id ? user : null;
    }

    private static int? ParseLegacyUserId(string id)
    {
        // Accepts only canonical unsigned digits: "42" gives 42, while "+42" and " 42" fail the
        // style check and "042" fails the round trip, so these are looked up as user keys.
        return int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var userId) &&
               userId.ToString(CultureInfo.InvariantCulture) == id
            ? userId
            : null;
    }
}
