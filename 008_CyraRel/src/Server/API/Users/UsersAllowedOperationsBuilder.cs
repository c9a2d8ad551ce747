using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Memoizes operation sets per distinct combination of user id, type, status and deleted flag, and
/// delegates to the single-user builder on a miss.
/// </summary>
public class UsersAllowedOperationsBuilder
{
    private readonly Dictionary<AllowedOperationsUser, IReadOnlySet<ServerUserOperation>> _cache = new();
    private readonly UserAllowedOperationsBuilder _userBuilder;

    public UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userBuilder)
    {
        _userBuilder = userBuilder;
    }

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
    {
        var baseUser = new AllowedOperationsUser(user.UserId, user.UserType, (ServerUserStatus?)user.ActiveStatus, user.Deleted);

        if (!_cache.TryGetValue(baseUser, out var operations))
        {
            // The set is built once per key, so later calls for an equal user return the same
            // instance.
            operations = _userBuilder.GetAllowedOperations(baseUser).ToHashSet();
            _cache.Add(baseUser, operations);
        }

        return operations;
    }
}
