namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Searches the forest's global catalog and the local accounts for Windows accounts matching a query.
/// </summary>
public interface IWindowsDirectorySearch
{
    Task<WindowsDirectorySearchResult> SearchAsync(string query, CancellationToken cancellationToken);
}
