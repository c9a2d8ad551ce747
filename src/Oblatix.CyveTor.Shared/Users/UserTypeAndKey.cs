/*
 * Joins a user type and key with a colon, e.g. ("MultiMethod", "k1") gives "MultiMethod:k1".
 */
namespace Oblatix.CyveTor.Shared.Users;

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => userType + ":" + userKey;
}
