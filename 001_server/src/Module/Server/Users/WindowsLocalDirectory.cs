/*
 * Reads local accounts through the WinNT ADSI provider and maps SIDs to qualified names through
 * WindowsAccountNames. ReadAccount binds to the user object on this machine and throws when the
 * converted account comes back null. FindAccount wraps ReadAccount, turns only the not-found COM
 * error into null, and lets every other failure propagate.
 */
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Oblatix.CyveTor.Server.Users
{
    /// <summary>
    /// The local SAM database through ADSI's WinNT provider. Security identifiers are
    /// translated into account names, and accounts are read by name.
    /// </summary>
    public sealed class WindowsLocalDirectory : IWindowsLocalDirectory
    {
        /// <summary>
        /// COMException.ErrorCode is an int, and this HRESULT exceeds int.MaxValue, so it is
        /// reinterpreted with unchecked.
        /// </summary>
        private const int UserNotFound = unchecked((int)0x800708AD);

        [SupportedOSPlatform("windows")]
        public IReadOnlyDictionary<string, string> TranslateToAccountNames(IReadOnlyList<string> securityIdentifiers)
        {
            return WindowsAccountNames.Translate(securityIdentifiers);
        }

        [SupportedOSPlatform("windows")]
        public WindowsDirectoryAccount ReadAccount(string name)
        {
            // The ",user" suffix limits the bind to user objects. The name is inserted as given,
            // without escaping.
            using var account = new DirectoryEntry($"WinNT://{Environment.MachineName}/{name},user");
            return account.ToLocalWindowsDirectoryAccount()
                ?? throw new InvalidOperationException($"Local account '{name}' has no SID.");
        }

        [SupportedOSPlatform("windows")]
        public WindowsDirectoryAccount FindAccount(string name)
        {
            try
            {
                return ReadAccount(name);
            }
            catch (COMException exception) when (exception.ErrorCode == UserNotFound)
            {
                return null;
            }
        }
    }
}
