using Oblatix.CyveTor.Shared.Authentication;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Methods of the signed in identity.
///
/// The username is the credential username of the auth method used for the current sign in.
/// The user username acts only as the fallback when no auth method is associated with the
/// current sign in.
/// </summary>
public static class SignedInAuthMethodExtensions
{
    /// <summary>
    /// The username of an auth method that has been used to sign in. Falls back to the user
    /// username, when no auth method is associated with the sign in at hand.
    /// </summary>
    public static string GetSignedInUsername(this IUserAccessor accessor) => accessor.SignedInAuthMethod?.Username ?? accessor.User.Username;

    /// <summary>
    /// The type of the auth method used to sign in. Without one, the types of all methods of the
    /// user, or the legacy method types of its user type when it has no methods.
    /// </summary>
    public static string[] GetSignedInAuthMethodTypes(this IUserAccessor userAccessor)
    {
        // Without a user the result is empty, and User is never read.
        if (userAccessor.HasValue is false)
        {
            return [];
        }

        // The method used for this sign-in takes precedence over all methods of the user.
        if (userAccessor.SignedInAuthMethod is { } method)
        {
            return [method.MethodType];
        }

        // Only a null method list falls back to the legacy types. An empty list gives an empty
        // array.
        return userAccessor.User.AuthMethods?.Select(a => a.MethodType).ToArray() ?? LegacyMethodTypes.GetMethodTypes(userAccessor.User.UserType);
    }
}
