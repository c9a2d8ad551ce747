/*
 * Finds users either by a bound authentication method or by profile email. A method counts as
 * bound only when both its type and its external key match exactly. The email lookup considers
 * only MultiMethod users, trims both sides and ignores case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public static class MultiMethodUserLookup
{
    public static ServerUser? FindBoundUser(IEnumerable<ServerUser> users, string methodType, string externalKey)
    {
        // The first user in enumeration order with a matching method is returned.
        return users.FirstOrDefault(user => FindBoundMethod(user, methodType, externalKey) is not null);
    }

    public static ServerUserAuthMethod? FindBoundMethod(ServerUser user, string methodType, string externalKey)
    {
        return user.AuthMethods?.FirstOrDefault(method =>
            method.MethodType == methodType && method.ExternalKey == externalKey);
    }

    public static ServerUser? FindProfileEmailOwner(IEnumerable<ServerUser> users, string? email)
    {
        var normalizedEmail = NormalizeEmailForStorage(email);
        return normalizedEmail is null
            ? null
            : users.FirstOrDefault(user => user.UserType == "MultiMethod" &&
                                           StringComparer.OrdinalIgnoreCase.Equals(NormalizeEmailForStorage(user.Email), normalizedEmail));
    }

    public static string? NormalizeEmailForStorage(string? email)
    {
        // Null, empty or whitespace-only input becomes null. Otherwise only the surrounding
        // whitespace is removed, and letter case is kept.
        return string.IsNullOrWhiteSpace(email) ? null : email.Trim();
    }
}
