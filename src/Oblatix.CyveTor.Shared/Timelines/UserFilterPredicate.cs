/*
 * Builds owner-id tests from either filter type. Both fall back to the current user's id, which is
 * read once when the test is built, not on each call.
 */
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// Turns a user filter into a test of timeline owner ids.
/// </summary>
public static class UserFilterPredicate
{
    public static Func<int, bool> Build(TimelineUserFilter filter, IUserAccessor userAccessor)
    {
        if (filter.AllUsers)
        {
            return _ => true;
        }

        var userId = filter.UserId ?? userAccessor.User.UserId;
        return ownerId => ownerId == userId;
    }

    public static Func<int, bool> Build(UserFilter? filter, IUserAccessor userAccessor)
    {
        if (filter?.IncludesAllUsers == true)
        {
            return _ => true;
        }

        if (filter?.UserIds is { } userIds)
        {
            // An empty selection is still not null, so it matches no owner. Each call scans the
            // list.
            return userIds.Contains;
        }

        var userId = userAccessor.User.UserId;
        return ownerId => ownerId == userId;
    }
}
