using System.Runtime.Versioning;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// The accounts of this machine's local SAM database.
/// </summary>
public interface IWindowsLocalDirectory
{
    /// <summary>
    /// The <c>MACHINE\name</c> of each SID, by SID; null for a SID without an account.
    /// </summary>
    [SupportedOSPlatform("windows")]
    IReadOnlyDictionary<string, string> TranslateToAccountNames(IReadOnlyList<string> securityIdentifiers);

    /// <summary>
    /// Reads the local account of the name; throws where there is none or it cannot be read.
    /// </summary>
    [SupportedOSPlatform("windows")]
    WindowsDirectoryAccount ReadAccount(string name);

    /// <summary>
    /// Reads the local account of the name; null where there is none.
    /// </summary>
    [SupportedOSPlatform("windows")]
    WindowsDirectoryAccount? FindAccount(string name);
}
