/*
 * Provides static lookups over user lists. It matches an auth method by exact, case-sensitive
 * string equality on method type and external key. It also finds the "MultiMethod" user whose
 * profile email equals a given one after trimming and ignoring case.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public static class MultiMethodUserLookup
{
    public static ServerUser? FindBoundUser(IEnumerable<ServerUser> users, string? methodType, string? externalKey)
    {
        // Returns the first match in enumeration order, or null for an empty list or no match.
        return users.FirstOrDefault(user => FindBoundMethod(user, methodType, externalKey) != null);
    }

    public static ServerUserAuthMethod? FindBoundMethod(ServerUser user, string? methodType, string? externalKey)
    {
        var authMethods = user.AuthMethods;
        if (authMethods == null)
        {
            return null;
        }

        return authMethods.FirstOrDefault(a => a.MethodType == methodType && a.ExternalKey == externalKey);
    }

    public static ServerUser? FindProfileEmailOwner(IEnumerable<ServerUser> users, string? email)
    {
        var normalizedEmail = NormalizeEmailForStorage(email);
        // A null, empty or whitespace-only email never matches, even a user with an equally blank
        // email.
        if (normalizedEmail == null)
        {
            return null;
        }

        // A stored email with extra surrounding spaces or different letter case still matches.
        return users.FirstOrDefault(user =>
            user.UserType == "MultiMethod" &&
            StringComparer.OrdinalIgnoreCase.Equals(NormalizeEmailForStorage(user.Email), normalizedEmail));
    }

    public static string? NormalizeEmailForStorage(string? email)
    {
        // For example, "  " gives null and " a " gives "a"; inner whitespace is left as is.
        return string.IsNullOrWhiteSpace(email) ? null : email.Trim();
    }
}
