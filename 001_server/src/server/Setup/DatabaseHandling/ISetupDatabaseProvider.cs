namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

public interface ISetupDatabaseProvider
{
    /// <summary>
    /// The returned connection is IDisposable and belongs to the caller. TryLoginAsync hands back
    /// only a bool.
    /// </summary>
    Task<ISetupDatabaseConnection> OpenConnectionAsync(string serverName, string username, string password, CancellationToken cancellationToken = default);

    /// <summary>
    /// Tries to sign in with the given credentials.
    /// </summary>
    Task<bool> TryLoginAsync(string serverName, string username, string password, CancellationToken cancellationToken = default);
}
