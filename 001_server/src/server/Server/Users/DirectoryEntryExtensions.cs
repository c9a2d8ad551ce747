/*
 * Converts a local Windows directory entry into a WindowsDirectoryAccount, or gives null when the
 * entry has no binary objectSid.
 */
using System.DirectoryServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Oblatix.CyveTor.Server.Users;

public static class DirectoryEntryExtensions
{
    [SupportedOSPlatform("windows")]
    public static WindowsDirectoryAccount? ToLocalWindowsDirectoryAccount(this DirectoryEntry entry)
    {
        // Entries without a SID, which are not user accounts, are skipped by returning null.
        byte[]? sidBytes = entry.Properties["objectSid"].Value as byte[];
        if (sidBytes is null)
            return null;

        string username = entry.Name;
        // Converts the binary SID to its string form, such as "S-1-5-21-...".
        string securityId = new SecurityIdentifier(sidBytes, 0).Value;
        // Qualifies the name with the machine, e.g. "svc" on machine "PC01" becomes "PC01\svc".
        string computerUsername = $"{Environment.MachineName}\\{username}";
        string? displayName = entry.Properties["FullName"].Value as string;
        if (displayName?.Length == 0)
            displayName = null;

        bool isLocal = true;
        // IsEnabled is the inverse of IsDisabled when that answers, and null when it cannot tell.
        bool? isEnabled = WindowsAccountStatus.IsDisabled(entry.Properties["UserFlags"].Value) is { } isDisabled ? !isDisabled : null;

        // Local accounts carry no email, so that argument is null.
        return new WindowsDirectoryAccount(securityId, computerUsername, displayName, null, isLocal, isEnabled);
    }
}
