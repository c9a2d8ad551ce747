/*
 * Reports who is signed in and by which methods. The method of the current sign-in takes priority,
 * then the user's bound methods, then legacy types derived from the user type.
 */
using System.Linq;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public static class SignedInAuthMethodExtensions
{
    public static string GetSignedInUsername(this IUserAccessor accessor)
    {
        return accessor.SignedInAuthMethod?.Username ?? accessor.User.Username;
    }

    public static string[] GetSignedInAuthMethodTypes(this IUserAccessor userAccessor)
    {
        // When there is no signed-in user, the result is an empty array.
        if (!userAccessor.HasValue)
            return [];
        if (userAccessor.SignedInAuthMethod is { } method)
            return [method.MethodType];
        return userAccessor.User.AuthMethods?.Select(m => m.MethodType).ToArray() ??
               LegacyMethodTypes.GetMethodTypes(userAccessor.User.UserType);
    }
}
