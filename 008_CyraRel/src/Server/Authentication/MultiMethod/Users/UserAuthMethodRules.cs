using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>States which user fields a sign-in method can supply.</summary>
public static class UserAuthMethodRules
{
    /// <summary>Tells whether the sign-in method can supply the email.</summary>
    public static bool CanSupplyEmail(ServerUserAuthMethod method)
    {
        // Every method other than "windows" can supply the email.
        if (method.MethodType != "windows")
            return true;

        return !IsMachineLocalWindowsAccount(method);
    }

    /// <summary>Tells whether the sign-in method is a Windows account local to its machine.</summary>
    public static bool IsMachineLocalWindowsAccount(ServerUserAuthMethod method)
    {
        return method.MethodType == "windows" && method.AccountType == WindowsAccountTypes.Local;
    }

    /// <summary>Tells whether the sign-in method can supply the name.</summary>
    public static bool CanSupplyName(ServerUserAuthMethod method)
    {
        // A password method never supplies the name, and neither does a local Windows account.
        return method.MethodType != "password" && CanSupplyEmail(method);
    }

    /// <summary>Tells whether the email comes only from a password account.</summary>
    public static bool IsEmailSourceLocked(string methodType, IReadOnlyCollection<string> methodTypes)
    {
        // Locked only when "password" is the user's sole method; with "password" and "windows" the
        // result is false.
        return methodType == "password" && methodTypes.Count == 1;
    }

    /// <summary>Gives the name and email source of a new user.</summary>
    public static (string? NameSource, string? EmailSource) GetInitialSources(ServerUserAuthMethod method)
    {
        return (
            CanSupplyName(method) ? method.MethodType : null,
            CanSupplyEmail(method) ? method.MethodType : null
        );
    }

    /// <summary>Removes the name and email source where a sign-in method supplies them.</summary>
    public static ServerUser WithoutSourcesFrom(ServerUser user, string methodType)
    {
        // Sources from other methods are kept; only those equal to methodType are cleared.
        return user with
        {
            NameSource = user.NameSource == methodType ? null : user.NameSource,
            EmailSource = user.EmailSource == methodType ? null : user.EmailSource,
        };
    }

    /// <summary>Tells whether the sign-in method can answer name and email questions on demand.</summary>
    public static bool CanSyncNow(IAuthMethodProvider provider)
    {
        // Only directory providers can be queried on demand.
        return provider is IDirectoryAuthMethodProvider;
    }
}
