/*
 * Reads the current user as null when none is set, instead of the exception that User throws.
 */
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

public static class UserAccessorExtensions
{
    public static ServerUser? GetUserOrNull(this IUserAccessor userAccessor)
    {
        return !userAccessor.HasValue ? null : userAccessor.User;
    }
}
