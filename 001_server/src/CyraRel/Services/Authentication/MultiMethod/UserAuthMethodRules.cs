/*
 * Decides which sign-in methods may supply a server user's name and email, and finds multi-method
 * users in the user cache. The name rule builds on the email rule, and GetInitialSources applies
 * both to a user's first method. WithoutSourcesFrom clears the sources a removed method type held.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

// The per-row rules for how a server user's identity is attached to a sign-in method.
// Sources say which method is allowed to provide the display-oriented name and email.
public static class UserAuthMethodRules
{
    /// <summary>
    /// Every method type other than "windows" may supply the email. A Windows method may supply it
    /// only when it is not a machine-local account.
    /// </summary>
    public static bool CanSupplyEmail(ServerUserAuthMethod method)
    {
        if (method.MethodType != "windows") return true;

        return !IsMachineLocalWindowsAccount(method);
    }

    public static bool IsMachineLocalWindowsAccount(ServerUserAuthMethod method)
        => method.MethodType == "windows" && method.AccountType == WindowsAccountTypes.Local;

    /// <summary>
    /// A password method never supplies the name, so GetInitialSources for a password method gives
    /// (null, "password").
    /// </summary>
    public static bool CanSupplyName(ServerUserAuthMethod method)
        => method.MethodType != "password" && CanSupplyEmail(method);

    /// <summary>
    /// The email source is locked only when password is the user's one and only method type.
    /// </summary>
    public static bool IsEmailSourceLocked(string methodType, IReadOnlyCollection<string> methodTypes)
        => methodType == "password" && methodTypes.Count == 1;

    public static (string? NameSource, string? EmailSource) GetInitialSources(ServerUserAuthMethod method)
    {
        var nameSource = CanSupplyName(method) ? method.MethodType : null;
        var emailSource = CanSupplyEmail(method) ? method.MethodType : null;
        return (nameSource, emailSource);
    }

    /// <summary>
    /// Only sources equal to methodType are cleared. With NameSource "windows", EmailSource
    /// "password" and methodType "windows", the result has NameSource null and EmailSource
    /// "password".
    /// </summary>
    public static ServerUser WithoutSourcesFrom(ServerUser user, string methodType)
        => user with
           {
               NameSource = user.NameSource == methodType ? null : user.NameSource,
               EmailSource = user.EmailSource == methodType ? null : user.EmailSource
           };

    public static bool CanSyncNow(IAuthMethodProvider provider)
        => provider is IDirectoryAuthMethodProvider;
}

public static class UserCacheExtensions
{
    public static ServerUser? GetMultiMethodUser(this UserCache userCache, string methodType, string externalKey)
    {
        var user = userCache.GetByMethod(methodType, externalKey);
        // A user found under the method but of another user type is returned as null, the same as
        // no match.
        return user?.UserType == "MultiMethod" ? user : null;
    }
}
