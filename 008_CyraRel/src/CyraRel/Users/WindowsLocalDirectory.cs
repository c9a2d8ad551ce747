/*
 * Wraps the local machine's account store: SIDs are translated to names through
 * WindowsAccountNames, and accounts are read by name through the WinNT directory provider.
 */
using System.DirectoryServices;
using System.Security.Principal;

namespace Oblatix.CyveTor.Server.Users;

public sealed class WindowsLocalDirectory : IWindowsLocalDirectory
{
    // The COMException's HRESULT for NERR_UserNotFound, on a name that no account carries.
    private const int UserNotFound = unchecked((int)0x800708AD);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public IReadOnlyDictionary<string, string?> TranslateToAccountNames(IReadOnlyList<string> securityIdentifiers)
    {
        return WindowsAccountNames.Translate(securityIdentifiers);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public WindowsDirectoryAccount ReadAccount(string name)
    {
        using var entry = new DirectoryEntry($"WinNT://{Environment.MachineName}/{name},user");
        // An entry the extension cannot turn into an account is treated as an error, not as an
        // absent account.
        return entry.ToLocalWindowsDirectoryAccount() ?? throw new InvalidOperationException($"Local account '{name}' has no SID.");
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public WindowsDirectoryAccount? FindAccount(string name)
    {
        try
        {
            return ReadAccount(name);
        }
        catch (System.Runtime.InteropServices.COMException e) when (e.ErrorCode == UserNotFound)
        {
            // Only the not-found HRESULT becomes null; any other COM or directory error still
            // reaches the caller.
            return null;
        }
    }
}
