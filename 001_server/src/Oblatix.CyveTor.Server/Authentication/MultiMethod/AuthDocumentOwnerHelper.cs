using System.Globalization;
using Oblatix.CyveTor.Shared.Users.Caching;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

// Each authorization and token document is owned by a user. The owner is the user id, formatted with the
// invariant culture.
public static class AuthDocumentOwnerHelper
{
    /// <summary>
    /// Invariant culture keeps the owner string independent of the current culture. For example,
    /// user id 42 always gives "42".
    /// </summary>
    public static string CreateOwner(int userId) => userId.ToString(CultureInfo.InvariantCulture);

    // Resolves the document owner for a user key (the OpenIddict subject), or null when no such user exists.
    public static string? ResolveOwner(UserCache userCache, string subject)
    {
        // An empty subject gives null, the same as an unknown user, so callers treat both as no
        // match.
        if (string.IsNullOrEmpty(subject))
        {
            return null;
        }

        return userCache.GetByUserKey(subject) is { } user ? CreateOwner(user.UserId) : null;
    }
}
