using System.Runtime.Versioning;
using System.Security.Principal;

namespace Oblatix.CyveTor.Server.Users
{
    /// <summary>
    /// Ingredients for LDAP filters against a directory server. A security identifier is
    /// matched in its binary form, escaped byte by byte; other values are escaped with
    /// EscapeValue.
    /// </summary>
    public static class WindowsLdapFilter
    {
        /// <summary>
        /// Filter matching the object that holds the identifier, in the form
        /// (objectSid=\01\05\00\00...).
        /// </summary>
        [SupportedOSPlatform("windows")]
        public static string ForSecurityIdentifier(string securityIdentifier)
        {
            // An invalid SID string throws here, before any filter text is built.
            var sid = new SecurityIdentifier(securityIdentifier);
            var bytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(bytes, 0);

            // Each byte becomes a backslash and two lowercase hex digits, so a 28-byte SID gives
            // 84 characters.
            var escaped = string.Concat(bytes.Select(value => $"\\{value:x2}"));
            return $"(objectSid={escaped})";
        }

        public static string EscapeValue(string value)
        {
            // The backslash must be replaced first. Otherwise the escapes added afterwards would
            // be escaped again: "*" would become "\5c2a".
            return value
                .Replace(@"\", @"\5c", StringComparison.Ordinal)
                .Replace("*", @"\2a", StringComparison.Ordinal)
                .Replace("(", @"\28", StringComparison.Ordinal)
                .Replace(")", @"\29", StringComparison.Ordinal)
                .Replace("\0", @"\00", StringComparison.Ordinal);
        }
    }
}
