/*
 * Resolves Windows accounts by name or by security identifier into WindowsUser objects. It also
 * looks up their display name and email through the local machine and domain directories. Each
 * user it finds gets this class's GetUserDetailsAsync as its details lookup, so later detail
 * requests come back here.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Windows;

namespace Oblatix.CyveTor.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
    [SupportedOSPlatform("windows")]
    public WindowsUser? Find(string username)
    {
        // Example: alice becomes <netbios-domain>\alice using the machine's NetBIOS domain, while
        // DOMAIN\alice or alice@domain are passed on unchanged.
        var userName = username.Contains('\\') || username.Contains('@')
            ? username
            : $"{SharedWindowsHelper.GetMachineNetBiosDomain()}\\{username}";

        var ntAccount = new NTAccount(userName);

        try
        {
            // The name is translated to a SID, then back to an account name in
            // FindByIdentityReference; a name that cannot be mapped throws a SystemException and
            // gives null.
            return FindByIdentityReference(ntAccount.Translate(typeof(SecurityIdentifier)));
        }
        catch (SystemException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    public WindowsUser? FindBySecurityId(string securityIdentifier)
    {
        // The string must be in SID form, or the SecurityIdentifier constructor throws before any
        // lookup is made.
        return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
    }

    [SupportedOSPlatform("windows")]
    public Task<UserDetails?> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken) =>
        Task.Run(() =>
            {
                try
                {
                    // The local machine is tried first, then the domain, and the first result with
                    // a name wins.
                    var contextTypes = new[] { ContextType.Machine, ContextType.Domain };
                    foreach (var contextType in contextTypes)
                    {
                        // Cancellation is checked around each directory query; the exception it
                        // throws is caught below, logged and turned into null.
                        cancellationToken.ThrowIfCancellationRequested();

                        var details = GetUserDetails(securityIdentifier, contextType);

                        cancellationToken.ThrowIfCancellationRequested();

                        if (details?.Name is not null)
                        {
                            return details;
                        }
                    }
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }

                return null;
            },
            cancellationToken);

    [SupportedOSPlatform("windows")]
    private UserDetails? GetUserDetails(string securityIdentifier, ContextType contextType)
    {
        try
        {
            using (var context = new PrincipalContext(contextType))
            {
                var up = UserPrincipal.FindByIdentity(context, securityIdentifier);

                if (up is not null)
                {
                    // The display name falls back to the principal name, and the email may be
                    // null.
                    return new UserDetails(up.DisplayName ?? up.Name, up.EmailAddress);
                }
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }

        return null;
    }

    [SupportedOSPlatform("windows")]
    private WindowsUser? FindByIdentityReference(IdentityReference identityReference)
    {
        try
        {
            // Translating back to an account name confirms that the SID maps to an account; if it
            // does not, null is returned.
            var ntAccount = (NTAccount)identityReference.Translate(typeof(NTAccount));

            return new WindowsUser(identityReference.ToString(), ntAccount.Value, GetUserDetailsAsync);
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }
}
