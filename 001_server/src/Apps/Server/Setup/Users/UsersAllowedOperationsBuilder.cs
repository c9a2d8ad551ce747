/*
 * Caches the set of operations a server user may perform, computing it through the per-user
 * builder once for each distinct combination of the user's id, type, status and deleted flag.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public class UsersAllowedOperationsBuilder
{
    private readonly UserAllowedOperationsBuilder _userBuilder;

    private readonly Dictionary<AllowedOperationsUser, IReadOnlySet<ServerUserOperation>> _cache = new();

    public UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userBuilder)
    {
        _userBuilder = userBuilder;
    }

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
    {
        // The cache key is built from these four fields.
        var u = new AllowedOperationsUser(user.UserId, user.UserType, (ServerUserStatus)user.ActiveStatus, user.Deleted);
        if (!_cache.TryGetValue(u, out var allowedOperations))
        {
            // ToHashSet runs the builder's result once, so later lookups for the same key return
            // the stored set.
            allowedOperations = _userBuilder.GetAllowedOperations(u).ToHashSet();
            _cache.Add(u, allowedOperations);
        }
        return allowedOperations;
    }
}
