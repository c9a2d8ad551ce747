using Oblatix.CyveTor.Server.Authentication.MultiMethod;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Reads the profile and status of this machine's local Windows accounts. Throws off Windows.
/// </summary>
public interface IWindowsLocalAccountReader
{
    /// <summary>
    /// One lookup for each SID, in the same order.
    /// </summary>
    Task<DirectoryAccountLookup[]> ReadAsync(IReadOnlyCollection<string> securityIdentifiers, CancellationToken cancellationToken);

    /// <summary>
    /// The local account of the name (without the machine name); null where there is none.
    /// </summary>
    Task<DirectoryAccount?> FindByNameAsync(string accountName, CancellationToken cancellationToken);
}
