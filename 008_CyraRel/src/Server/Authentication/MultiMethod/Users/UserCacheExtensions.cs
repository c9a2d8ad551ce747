using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>Gives the user cache methods that work with the multi-method rules.</summary>
public static class UserCacheExtensions
{
    /// <summary>Gets the user bound to a sign-in method <strong>external key</strong>, checking
    /// that the user was created by the multi-method rules rather than an older one.</summary>
    public static ServerUser? GetMultiMethodUser(this UserCache userCache, string methodType, string externalKey)
    {
        var user = userCache.GetByMethod(methodType, externalKey);
        // A user of any other type bound to the same key gives null, as if no user were bound.
        return user?.UserType == "MultiMethod" ? user : null;
    }
}
