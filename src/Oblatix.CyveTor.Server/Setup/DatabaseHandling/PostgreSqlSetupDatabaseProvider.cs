/*
 * Opens administrator connections to a PostgreSQL server for setup, always to the postgres
 * database. It turns a host or host:port server name into an Npgsql connection string. A login
 * check opens and disposes such a connection, telling a rejected sign-in apart from other
 * failures, which it lets through.
 */
using Npgsql;

namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

/// <summary>
/// Signs in to a PostgreSQL server (<c>host</c> or <c>host:port</c>) to set up the server's database and user.
/// </summary>
public class PostgreSqlSetupDatabaseProvider : ISetupDatabaseProvider
{
    public async Task<ISetupDatabaseConnection> OpenConnectionAsync(string serverName, string username, string password,
        CancellationToken cancellationToken = default)
    {
        // With pooling off, disposing the connection closes it, so no pooled administrator session
        // stays open.
        var connection = new NpgsqlConnection(CreateConnectionString(serverName, "postgres", username, password, pooling: false));
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return new PostgreSqlSetupDatabaseConnection(connection);
        }
        catch
        {
            // Where opening fails, the connection is disposed before rethrowing, since no wrapper
            // owns it yet.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task<bool> TryLoginAsync(string serverName, string username, string password, CancellationToken cancellationToken = default)
    {
        // Only SQLSTATE class 28 counts as a failed login; any other error, such as an unreachable
        // server, reaches the caller.
        try
        {
            // Disposed at once; only whether opening succeeded matters.
            using var connection = await OpenConnectionAsync(serverName, username, password, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (PostgresException e) when (e.SqlState.StartsWith("28", StringComparison.Ordinal))
        {
            // Class 28: invalid authorization specification or password.
            return false;
        }
    }

    /// <param name="serverName"><c>host</c>, or <c>host:port</c>.</param>
    public static string CreateConnectionString(string serverName, string database, string username, string password, bool pooling = true)
    {
        var builder = new NpgsqlConnectionStringBuilder { Host = serverName, Database = database, Username = username, Password = password };
        // Splits at the last colon, so "db.local:5433" gives host db.local and port 5433. Where
        // the rest is no number, as in "host:abc", or the colon comes first, the whole name stays
        // the host.
        var colon = serverName.LastIndexOf(':');
        if (colon > 0 && int.TryParse(serverName[(colon + 1)..], out var port))
        {
            builder.Host = serverName[..colon];
            builder.Port = port;
        }

        if (!pooling)
            builder.Pooling = false;
        return builder.ConnectionString;
    }
}
