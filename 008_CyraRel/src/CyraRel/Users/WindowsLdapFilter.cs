/*
 * Builds LDAP filter text: an objectSid match from a SID string, and escaping of characters
 * special in filter values.
 */
using System.Security.Principal;

namespace Oblatix.CyveTor.Server.Users;

public static class WindowsLdapFilter
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static string ForSecurityIdentifier(string securityIdentifier)
    {
        var sid = new SecurityIdentifier(securityIdentifier);
        var bytes = new byte[sid.BinaryLength];
        sid.GetBinaryForm(bytes, 0);

        // Each byte of the binary SID becomes a backslash and two lowercase hex digits, so byte
        // 0x05 becomes \05.
        return "(objectSid=" + string.Concat(bytes.Select(static b => $"\\{b:x2}")) + ")";
    }

    public static string EscapeValue(string value)
    {
        // Backslash goes first; replacing it later would re-escape the backslashes the other
        // replacements add.
        return value
            .Replace("\\", "\\5c", StringComparison.Ordinal)
            .Replace("*", "\\2a", StringComparison.Ordinal)
            .Replace("(", "\\28", StringComparison.Ordinal)
            .Replace(")", "\\29", StringComparison.Ordinal)
            .Replace("\0", "\\00", StringComparison.Ordinal);
    }
}
