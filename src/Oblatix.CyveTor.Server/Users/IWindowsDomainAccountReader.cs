using Oblatix.CyveTor.Server.Authentication.MultiMethod;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Reads the profile and status of domain Windows accounts from their domains' directories, falling back on Kerberos.
/// Throws off Windows.
/// </summary>
public interface IWindowsDomainAccountReader
{
    /// <summary>
    /// One lookup for each account, in the same order.
    /// </summary>
    Task<DirectoryAccountLookup[]> ReadAsync(IReadOnlyCollection<WindowsStoredAccount> accounts, CancellationToken cancellationToken);

    /// <summary>
    /// The status of one account as Kerberos reports it.
    /// </summary>
    Task<DirectoryAccountLookup> CheckAsync(WindowsStoredAccount account, CancellationToken cancellationToken);

    /// <summary>
    /// The account of the name in the domain (NetBIOS or DNS name); null where there is none.
    /// </summary>
    Task<DirectoryAccount?> FindByNameAsync(string domainName, string accountName, CancellationToken cancellationToken);
}
