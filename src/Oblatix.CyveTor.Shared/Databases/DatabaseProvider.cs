using System.Data.Common;

namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// A relational database that the server keeps its documents in. The SQL the server runs works on every provider.
/// </summary>
public abstract class DatabaseProvider
{
    /// <summary>
    /// Tells the database apart from others (provider and location, no credentials).
    /// </summary>
    public abstract string ConnectionInfoKey { get; }

    protected abstract DbConnection CreateConnection();

    /// <summary>
    /// Creates the database where it does not exist yet.
    /// </summary>
    public abstract Task EnsureDatabaseExistsAsync(CancellationToken cancellationToken);

    public async Task<DbConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = CreateConnection();
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
