using Oblatix.CyveTor.Shared.Users;

#pragma warning disable S2326

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// The search limits are interface constants. Each SearchAsync implementation must apply them
/// itself, since nothing here enforces them.
/// </summary>
public interface IDirectoryAuthMethodProvider : IAuthMethodProvider
{
    /// <summary>
    /// Minimum query length accepted before directory lookups or repository reads.
    /// </summary>
    public const int MinimumSearchLength = 2;

    /// <summary>
    /// Maximum account rows returned to the admin picker.
    /// </summary>
    public const int MaximumSearchResults = 10;

    bool ChecksAccountStatus { get; }

    Task<DirectoryAccountLookup> FindAsync(ServerUserAuthMethod method, CancellationToken cancellationToken);

    /// <summary>
    /// Looks up multiple auth methods, allowing the provider to batch directory work before fan-out.
    /// </summary>
    Task<DirectoryAccountLookup[]> FindBulkAsync(IReadOnlyCollection<ServerUserAuthMethod> methods, CancellationToken cancellationToken);

    Task<DirectoryAccountLookup> CheckAccountAsync(ServerUserAuthMethod method, CancellationToken cancellationToken);
    /// <summary>
    /// Null means no directory account matched the identifier.
    /// </summary>
    Task<DirectoryAccount?> FindByIdentifierAsync(string identifier, CancellationToken cancellationToken);

    /// <summary>
    /// Searches the directory for an admin add-user picker. Queries shorter than
    /// <see cref="MinimumSearchLength"/> must return an empty array. Results are capped at
    /// <see cref="MaximumSearchResults"/>.
    /// </summary>
    Task<DirectoryAccount[]> SearchAsync(string query, CancellationToken cancellationToken);
}
