using System.Runtime.Versioning;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// The domains this server trusts and their controllers' directories (LDAP).
/// </summary>
public interface IWindowsDomainDirectory
{
    [SupportedOSPlatform("windows")]
    bool IsDomainJoined();

    /// <summary>
    /// This machine's domain and the domains it trusts, with their SIDs.
    /// </summary>
    [SupportedOSPlatform("windows")]
    IReadOnlyList<WindowsDomain> EnumerateDomains();

    /// <summary>
    /// The DNS name of a controller of the domain; throws where none is found.
    /// </summary>
    [SupportedOSPlatform("windows")]
    string LocateDomainController(string dnsDomainName, bool forceRediscovery);

    [SupportedOSPlatform("windows")]
    WindowsDirectoryAccountData[] QueryAccounts(string domainController, IReadOnlyCollection<string> securityIdentifiers,
        TimeSpan clientTimeout, TimeSpan serverTimeLimit);

    [SupportedOSPlatform("windows")]
    WindowsDirectoryAccountData[] QueryAccountsByName(string domainController, string samAccountName, TimeSpan clientTimeout,
        TimeSpan serverTimeLimit);

    /// <summary>
    /// The <c>DOMAIN\name</c> of each SID, by SID; null for a SID without an account.
    /// </summary>
    [SupportedOSPlatform("windows")]
    IReadOnlyDictionary<string, string> TranslateToAccountNames(IReadOnlyList<string> securityIdentifiers);
}
