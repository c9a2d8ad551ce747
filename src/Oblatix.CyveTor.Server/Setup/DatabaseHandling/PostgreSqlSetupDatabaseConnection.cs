/*
 * Runs the statements that setup needs on one open administrator connection, which it owns and
 * disposes. The existence checks query the pg_database and pg_roles catalogs with a bound name
 * parameter. Creating databases and roles and changing owners build DDL text with double-quoted
 * identifiers instead.
 */
using Npgsql;

namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

/// <summary>
/// A database administrator's connection to a PostgreSQL server, which creates databases and login roles.
/// </summary>
public sealed class PostgreSqlSetupDatabaseConnection(NpgsqlConnection connection) : ISetupDatabaseConnection
{
    public Task<bool> DatabaseExistsAsync(string databaseName, CancellationToken cancellationToken = default) =>
        ExistsAsync("SELECT 1 FROM pg_database WHERE datname = @name", databaseName, cancellationToken);

    public Task CreateDatabaseAsync(string databaseName, CancellationToken cancellationToken = default) =>
        ExecuteAsync($"CREATE DATABASE {QuoteIdentifier(databaseName)}", cancellationToken);

    public Task<bool> UserExistsAsync(string username, CancellationToken cancellationToken = default) =>
        ExistsAsync("SELECT 1 FROM pg_roles WHERE rolname = @name", username, cancellationToken);

    // DDL takes no parameters, so the password goes in as a quoted literal.
    public Task CreateUserAsync(string username, string password, CancellationToken cancellationToken = default) =>
        ExecuteAsync($"CREATE ROLE {QuoteIdentifier(username)} LOGIN PASSWORD '{password.Replace("'", "''")}'", cancellationToken);

    /// <summary>
    /// Makes the given role the database's owner; both must already exist on the server.
    /// </summary>
    public Task SetDatabaseOwnerAsync(string databaseName, string username, CancellationToken cancellationToken = default) =>
        ExecuteAsync($"ALTER DATABASE {QuoteIdentifier(databaseName)} OWNER TO {QuoteIdentifier(username)}", cancellationToken);

    /// <summary>
    /// Disposing the wrapper closes the connection that the provider handed in.
    /// </summary>
    public void Dispose() => connection.Dispose();

    private async Task<bool> ExistsAsync(string sql, string name, CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("name", name);
        // ExecuteScalarAsync gives the first column of the first row, or null where no row
        // matches, so any matching row means true.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) != null;
    }

    private async Task ExecuteAsync(string sql, CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any inner double quote, so my"db becomes
    /// "my""db" and is read as one identifier with its case kept.
    /// </summary>
    private static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
}
