/*
 * ConnectionInfoKey is built from host, port and database. EnsureDatabaseExistsAsync connects to
 * the postgres maintenance database, looks the name up in pg_database and creates it when it is
 * missing.
 */
using System.Data.Common;
using Npgsql;

namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// A PostgreSQL database; it is created on first use where the user may create databases.
/// </summary>
public class PostgreSqlDatabaseProvider(string connectionString) : DatabaseProvider
{
    private readonly NpgsqlConnectionStringBuilder _connectionString = new(connectionString);

    /// <summary>
    /// User and password are left out of the key.
    /// </summary>
    public override string ConnectionInfoKey =>
        $"PostgreSql:{_connectionString.Host}:{_connectionString.Port}/{_connectionString.Database}";

    protected override DbConnection CreateConnection() => new NpgsqlConnection(connectionString);

    public override async Task EnsureDatabaseExistsAsync(CancellationToken cancellationToken)
    {
        var database = _connectionString.Database ?? throw new InvalidOperationException("The PostgreSQL connection string names no database.");
        // Pooling is off so the maintenance connection is closed rather than pooled.
        var serverConnectionString = new NpgsqlConnectionStringBuilder(connectionString) { Database = "postgres", Pooling = false };
        await using var connection = new NpgsqlConnection(serverConnectionString.ConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", connection);
        exists.Parameters.AddWithValue("name", database);
        if (await exists.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) == null)
        {
            // CREATE DATABASE takes no parameter for the name, so it is quoted as an identifier
            // with inner quotes doubled: a"b becomes "a""b".
            await using var create = new NpgsqlCommand($"CREATE DATABASE \"{database.Replace("\"", "\"\"")}\"", connection);
            await create.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
