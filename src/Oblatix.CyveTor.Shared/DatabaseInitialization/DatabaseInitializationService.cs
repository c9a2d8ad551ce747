/*
 * InitializeAsync makes sure the database exists and opens one connection for the whole run. It
 * then creates the version and lock tables, takes the lock when a provider is registered, and
 * reads the stored schema version. Each missing step runs in its own transaction together with its
 * version row, and the result is recorded in DatabaseUpgrades. The finally block releases the lock
 * and signals completion even when a step fails. AcquireLockAsync polls until it inserts the lock
 * row or takes over a stale one.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Locking;

namespace Oblatix.CyveTor.Shared.DatabaseInitialization;

/// <summary>
/// Creates the server's database, or upgrades its schema to this version, telling the server starting page. Where a
/// lock provider is registered (servers sharing one database), it holds the database lock meanwhile.
/// </summary>
public class DatabaseInitializationService(
    DatabaseProvider databaseProvider,
    DatabaseUpgrades databaseUpgrades,
    IDatabaseUpdateNotifier updateNotifier,
    IEnumerable<IDatabaseLockProvider> lockProviders,
    ILogger<DatabaseInitializationService> logger)
{
    /// <summary>
    /// The name under which this schema's version is kept in DatabaseVersions and in
    /// DatabaseUpgrades.
    /// </summary>
    public const string DocumentSchemaName = "Document";

    /// <summary>
    /// The single row name in DatabaseLocks, so all servers on the database contend for one lock.
    /// </summary>
    private const string LockName = "DatabaseInitialization";

    // The statements that bring the document schema to each version; index 0 creates version 1.
    private static readonly string[][] DocumentSchemaSteps =
    [
        [
            "CREATE TABLE IF NOT EXISTS Documents (Type TEXT NOT NULL, Id TEXT NOT NULL, DocumentKey TEXT NULL, DocumentIndex TEXT NULL, " +
            "Owner TEXT NULL, Timestamp TEXT NULL, UpdatedUtcTime TEXT NOT NULL, Data TEXT NOT NULL, PRIMARY KEY (Type, Id))",
            "CREATE INDEX IF NOT EXISTS IX_Documents_DocumentKey ON Documents (Type, DocumentKey)",
            "CREATE INDEX IF NOT EXISTS IX_Documents_DocumentIndex ON Documents (Type, DocumentIndex)",
            "CREATE INDEX IF NOT EXISTS IX_Documents_Owner ON Documents (Type, Owner)",
            "CREATE TABLE IF NOT EXISTS DocumentSequences (Type TEXT NOT NULL PRIMARY KEY, Value BIGINT NOT NULL)"
        ]
    ];

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await databaseProvider.EnsureDatabaseExistsAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await databaseProvider.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // These tables are created before the lock and outside any transaction because both the
        // lock and the version read need them; IF NOT EXISTS makes repeated runs harmless.
        await ExecuteAsync(connection, null, "CREATE TABLE IF NOT EXISTS DatabaseVersions (Name TEXT NOT NULL PRIMARY KEY, Version INTEGER NOT NULL)", cancellationToken).ConfigureAwait(false);
        await ExecuteAsync(connection, null, "CREATE TABLE IF NOT EXISTS DatabaseLocks (Name TEXT NOT NULL PRIMARY KEY, Value TEXT NOT NULL)", cancellationToken).ConfigureAwait(false);

        // SingleOrDefault throws when more than one provider is registered; with none, no lock is
        // taken.
        var lockProvider = lockProviders.SingleOrDefault();
        var lockValue = lockProvider == null ? null : await AcquireLockAsync(connection, lockProvider, cancellationToken).ConfigureAwait(false);
        try
        {
            var version = await GetVersionAsync(connection, cancellationToken).ConfigureAwait(false);
            // The current version is the number of steps, so appending a step raises it by one.
            var currentVersion = DocumentSchemaSteps.Length;
            // A database already upgraded by a newer server is refused rather than run against.
            if (version > currentVersion)
            {
                throw new InvalidOperationException($"The database has schema version {version}, newer than this server's ({currentVersion}).");
            }

            if (version != currentVersion)
            {
                // A null version means no row exists, so the schema is being created rather than
                // upgraded.
                if (version == null)
                {
                    updateNotifier.CreateStarted();
                }
                else
                {
                    updateNotifier.UpgradeStarted();
                }

                logger.LogInformation("Database {Database}: schema {From} to {To}", databaseProvider.ConnectionInfoKey, version?.ToString(CultureInfo.InvariantCulture) ?? "created", currentVersion);
                // The loop starts at the stored version: a database at version 1 with 3 steps runs
                // indexes 1 and 2, recording 2 and then 3, while null starts at index 0.
                for (var step = version ?? 0; step < currentVersion; step++)
                {
                    // Because each step commits together with its version row, a failure leaves
                    // the database at the last completed step, and the next run resumes from
                    // there.
                    await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
                    foreach (var statement in DocumentSchemaSteps[step])
                    {
                        await ExecuteAsync(connection, transaction, statement, cancellationToken).ConfigureAwait(false);
                    }

                    // This is an upsert, and @p1 is used both for the insert and for the update.
                    await ExecuteAsync(connection, transaction,
                        "INSERT INTO DatabaseVersions (Name, Version) VALUES (@p0, @p1) ON CONFLICT (Name) DO UPDATE SET Version = @p1",
                        cancellationToken, DocumentSchemaName, step + 1).ConfigureAwait(false);
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            // The upgrade is recorded even when nothing changed, with the version found (null when
            // created) and the version left.
            databaseUpgrades.Set(databaseProvider.ConnectionInfoKey, DocumentSchemaName, new DatabaseUpgrade(version, currentVersion));
        }
        finally
        {
            if (lockValue != null)
            {
                // Only the row still holding our value is deleted. CancellationToken.None lets the
                // release go through even after cancellation.
                await ExecuteAsync(connection, null, "DELETE FROM DatabaseLocks WHERE Name = @p0 AND Value = @p1", CancellationToken.None, LockName, lockValue).ConfigureAwait(false);
            }

            updateNotifier.DatabaseInitializationCompleted();
        }
    }

    /// <summary>
    /// Forgets this run's initialization of the database, as when setup lets go of a database it connected to.
    /// </summary>
    public Task UninitializeAsync(CancellationToken cancellationToken = default)
    {
        // Only the in-memory record is removed; the database is not touched.
        databaseUpgrades.Remove(databaseProvider.ConnectionInfoKey, DocumentSchemaName);
        return Task.CompletedTask;
    }

    private async Task<string> AcquireLockAsync(DbConnection connection, IDatabaseLockProvider lockProvider, CancellationToken cancellationToken)
    {
        // The same value is used on every pass of the loop, so a later takeover compares against a
        // stable value.
        var lockValue = lockProvider.CreateLock();
        while (true)
        {
            // ON CONFLICT DO NOTHING affects 0 rows when another holder exists, so exactly 1 means
            // we inserted the lock.
            if (await ExecuteAsync(connection, null, "INSERT INTO DatabaseLocks (Name, Value) VALUES (@p0, @p1) ON CONFLICT (Name) DO NOTHING",
                    cancellationToken, LockName, lockValue).ConfigureAwait(false) == 1)
            {
                return lockValue;
            }

            await using var command = DatabaseCommands.Create(connection, null, "SELECT Value FROM DatabaseLocks WHERE Name = @p0", LockName);
            var heldLock = (string?)await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // The lock is taken over when the held value names this server or its owner is gone. A
            // null means the row vanished between the insert and the select; the loop then waits
            // and tries again.
            if (heldLock != null && (lockProvider.IsLockOwnedByMe(heldLock) ||
                                     !await lockProvider.IsLockOwnerAliveAsync(heldLock, cancellationToken).ConfigureAwait(false)))
            {
                // Matching on the old value makes this a compare-and-swap, so only one of several
                // servers taking over wins.
                if (await ExecuteAsync(connection, null, "UPDATE DatabaseLocks SET Value = @p1 WHERE Name = @p0 AND Value = @p2",
                        cancellationToken, LockName, lockValue, heldLock).ConfigureAwait(false) == 1)
                {
                    return lockValue;
                }
            }

            logger.LogInformation("Waiting for the database lock held by {Lock}", heldLock);
            // Polls every 5 seconds; cancellation ends the wait by throwing.
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task<int?> GetVersionAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        await using var command = DatabaseCommands.Create(connection, null, "SELECT Version FROM DatabaseVersions WHERE Name = @p0", DocumentSchemaName);
        var version = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Convert accepts whatever integer type the provider returns.
        return version == null ? null : Convert.ToInt32(version, CultureInfo.InvariantCulture);
    }

    private static async Task<int> ExecuteAsync(DbConnection connection, DbTransaction? transaction, string sql,
        CancellationToken cancellationToken, params object[] values)
    {
        await using var command = DatabaseCommands.Create(connection, transaction, sql, values);
        // The number of affected rows, which the lock code uses to tell whether it won.
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
