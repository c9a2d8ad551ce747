/*
 * Opens connections to one SQLite file. Before use, it creates the file's folder and switches the
 * database to write-ahead logging.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// A SQLite database file.
/// </summary>
public class SqliteDatabaseProvider(string connectionString) : DatabaseProvider
{
    /// <summary>
    /// Resolved once against the current directory, so a relative Data Source keeps naming one
    /// file.
    /// </summary>
    private readonly string _dataSource = Path.GetFullPath(new SqliteConnectionStringBuilder(connectionString).DataSource);

    public override string ConnectionInfoKey => "SQLite:" + _dataSource;

    protected override DbConnection CreateConnection() => new SqliteConnection(connectionString);

    public override async Task EnsureDatabaseExistsAsync(CancellationToken cancellationToken)
    {
        // Opening can create a missing file but not its folder.
        Directory.CreateDirectory(Path.GetDirectoryName(_dataSource)!);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Readers do not wait for the writer.
        command.CommandText = "PRAGMA journal_mode=WAL";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
