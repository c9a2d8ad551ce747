/*
 * Checks persistence, partly through the server process (initdb, sign-in across a restart) and
 * partly in-process through ProgramServices (the settings updater, DocumentDatabase and the
 * caching document database). Each test gets a temporary data folder that Dispose deletes. Tests
 * run one at a time in the ProgramServices collection. The PostgreSQL variants point the settings
 * file at a database with a Guid-based name and drop it in finally, whether the test passed or
 * not. The private Note record supplies the document configuration: id, owner, key and a computed
 * timestamp that the database writes back.
 */
using System.Data;
using System.Net;
using Npgsql;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace CyraRel.Tests;

// ProgramServices keeps the log, the key file and the clock in static state: its tests run one at a time.
[Collection(nameof(ProgramServices))]
public class StorageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own empty folder.
    /// </summary>
    private readonly string _dataDir = Directory.CreateTempSubdirectory("cyrarel-storage-").FullName;

    public void Dispose() => Directory.Delete(_dataDir, recursive: true);

    [Fact]
    public async Task Initdb_creates_the_database_and_exits()
    {
        // initdb runs on the ServerProcess's own data folder, not on _dataDir.
        using var server = new ServerProcess("initdb");

        Assert.Equal(0, await server.WaitForExitAsync());
        Assert.True(File.Exists(Path.Combine(server.DataDir, "CyraRel.db")));
        Assert.Contains("schema created to 1", await File.ReadAllTextAsync(Path.Combine(server.DataDir, "Logs", "CyraRel.log")));
    }

    [Fact]
    public Task A_settings_update_survives_a_restart_on_sqlite() => UpdateAndRestartAsync(null);

    [Fact]
    public async Task A_settings_update_survives_a_restart_on_postgresql()
    {
        // The "N" format gives 32 hex digits with no hyphens, so the name can be used unquoted in
        // CREATE/DROP DATABASE.
        var database = "cyrarel_test_" + Guid.NewGuid().ToString("N");
        try
        {
            await UpdateAndRestartAsync(database);
        }
        finally
        {
            await DropDatabaseAsync(database);
        }
    }

    [Fact]
    public Task A_sign_in_survives_a_restart_on_sqlite() => SignInAndRestartAsync(null);

    [Fact]
    public async Task A_sign_in_survives_a_restart_on_postgresql()
    {
        var database = "cyrarel_test_" + Guid.NewGuid().ToString("N");
        try
        {
            await SignInAndRestartAsync(database);
        }
        finally
        {
            await DropDatabaseAsync(database);
        }
    }

    /// <summary>
    /// The administrator, the client application and the refresh token (documents of the first commit's user,
    /// application and token databases) and the signing keys are read back by the next run.
    /// </summary>
    private async Task SignInAndRestartAsync(string? postgreSqlDatabase)
    {
        // A null database name keeps the default SQLite store with an empty settings object;
        // otherwise the PostgreSQL server string is extended with the test's database.
        var settings = postgreSqlDatabase == null
            ? "{}"
            : $$"""{ "database": { "provider": "PostgreSql", "connectionString": "{{ProgramServices.PostgreSqlServer}};Database={{postgreSqlDatabase}}" } }""";
        // The settings are written once before both runs, so the restarted server reads the same
        // provider and database.
        File.WriteAllText(Path.Combine(_dataDir, "CyraRelSettings.json"), settings);
        string refreshToken;
        // The first run is started with addadmin and the fixed credentials, and it must still be
        // listening afterwards.
        using (var first = new ServerProcess($"addadmin -u {MultiMethodServer.Username} -p {MultiMethodServer.Password}", dataDir: _dataDir))
        {
            await first.WaitUntilListeningAsync();
            var signIn = new MultiMethodServer(first);
            // Authorize, then redeem the code, then read the tokens; only the refresh token is
            // carried into the second run.
            refreshToken = (await MultiMethodServer.ReadTokensAsync(await signIn.RedeemCodeAsync(await signIn.AuthorizeAsync()))).RefreshToken;
            // A clean stop with exit code 0 ensures the first process no longer uses the data
            // before the second opens it.
            Assert.Equal(0, await first.StopAsync());
        }

        using var second = new ServerProcess(dataDir: _dataDir);
        await second.WaitUntilListeningAsync();
        var restarted = new MultiMethodServer(second);
        // Refreshing with a token issued by the first run only works if the user, client
        // application, token and signing keys were persisted.
        var tokens = await MultiMethodServer.ReadTokensAsync(await restarted.RefreshAsync(refreshToken));
        Assert.Equal(HttpStatusCode.OK, (await restarted.GetServerRolesAsync(tokens.AccessToken)).StatusCode);
    }

    private static async Task DropDatabaseAsync(string database)
    {
        // Pooled connections from this process would keep sessions on the test database open; WITH
        // (FORCE) also ends any other sessions.
        NpgsqlConnection.ClearAllPools();
        await using var connection = new NpgsqlConnection(ProgramServices.PostgreSqlServer);
        await connection.OpenAsync();
        await new NpgsqlCommand($"DROP DATABASE IF EXISTS {database} WITH (FORCE)", connection).ExecuteNonQueryAsync();
    }

    private async Task UpdateAndRestartAsync(string? postgreSqlDatabase)
    {
        // The first ProgramServices is disposed at the end of this block, before the second starts
        // on the same folder and database.
        await using (var services = await ProgramServices.StartAsync(_dataDir, postgreSqlDatabase))
        {
            using var updater = await services.AppSettings.GetUpdaterForGlobalScopeAsync();
            updater.Update("ai.tagging.scheduling.startDate", "2026-12-01", UpdateOptions.None);
            // The updater sees its own uncommitted value, parsed from "2026-12-01" into a
            // DateOnly, while the snapshot still has no value for the key.
            Assert.Equal(new DateOnly(2026, 12, 1), updater.Get<DateOnly>("ai.tagging.scheduling.startDate"));
            Assert.Null(services.AppSettings.GetSnapshot().Get<string>("ai.tagging.scheduling.startDate"));
            await updater.CommitAsync();
        }

        await using (var services = await ProgramServices.StartAsync(_dataDir, postgreSqlDatabase))
        {
            // After the restart the committed value is read from storage through a fresh snapshot.
            Assert.Equal(new DateOnly(2026, 12, 1), services.AppSettings.GetSnapshot().Get<DateOnly>("ai.tagging.scheduling.startDate"));
        }
    }

    [Fact]
    public async Task A_write_with_a_stale_timestamp_is_refused()
    {
        await using var services = await ProgramServices.StartAsync(_dataDir);
        var database = ConfigureNotes(services);

        // The note is created with a null Id; the database assigns "1", and
        // SetUpdateDocumentMetadata copies that Id and the new timestamp into the returned record.
        var created = await database.CreateAsync(new Note(null, "1", "a", "first", null), CancellationToken.None);
        var updated = await database.UpdateAsync(created with { Text = "second" }, CancellationToken.None);

        Assert.Equal("1", created.Id);
        // created still carries the timestamp from before the update, so this write is refused.
        await Assert.ThrowsAsync<DBConcurrencyException>(() => database.UpdateAsync(created with { Text = "stale" }, CancellationToken.None));
        // Creating a document whose id already exists is refused as well.
        await Assert.ThrowsAsync<DBConcurrencyException>(() => database.CreateAsync(updated, CancellationToken.None));
        // A delete that names the stale timestamp matches no row and returns 0, so the note
        // survives with "second".
        Assert.Equal(0, await database.DeleteAsync<Note>(DocumentQuery.All.WithIds("1").WithTimestamp(created.Timestamp!.Format()), CancellationToken.None));
        Assert.Equal("second", (await database.GetAsync<Note>(DocumentQuery.All, CancellationToken.None).SingleAsync()).Text);
    }

    [Fact]
    public async Task Queries_select_by_id_key_and_owner()
    {
        await using var services = await ProgramServices.StartAsync(_dataDir);
        var database = ConfigureNotes(services);
        // The three notes get ids "1", "2" and "3" in this order, which the id query below relies
        // on.
        foreach (var (owner, key) in new[] { ("1", "a"), ("1", "b"), ("2", "a") })
        {
            await database.CreateAsync(new Note(null, owner, key, owner + key, null), CancellationToken.None);
        }

        Assert.Equal(["1a", "1b"], await database.GetAsync<Note>(DocumentQuery.All.WithOwner("1"), CancellationToken.None).Select(n => n.Text).ToArrayAsync());
        Assert.Equal(["1a", "2a"], await database.GetAsync<Note>(DocumentQuery.All.WithKeys("a"), CancellationToken.None).Select(n => n.Text).ToArrayAsync());
        // Id "9" does not exist and is simply left out of the result.
        Assert.Equal(["2", "3"], await database.GetMetadataAsync<Note>(DocumentQuery.All.WithIds("2", "3", "9"), CancellationToken.None).Select(m => m.Id).ToArrayAsync());
        // An empty id list selects nothing, not everything.
        Assert.Equal(0, await database.CountAsync<Note>(DocumentQuery.All.WithIds(), CancellationToken.None));
        // Key "a" matches 1a and 2a across both owners, so 2 are deleted and only 1b remains.
        Assert.Equal(2, await database.DeleteAsync<Note>(DocumentQuery.All.WithKeys("a"), CancellationToken.None));
        Assert.Equal(1, await database.CountAsync<Note>(DocumentQuery.All, CancellationToken.None));
    }

    [Fact]
    public async Task A_batch_is_written_whole_or_not_at_all()
    {
        await using var services = await ProgramServices.StartAsync(_dataDir);
        // The result is discarded; the call registers the Note document type on the shared
        // DocumentDatabase that the caching database is created over.
        ConfigureNotes(services);
        var notes = services.Get<DocumentDatabaseWithCachingFactory>().Create(DocumentDatabaseWithCachingConfiguration.Create<Note, string, Note>(
            Note.Configuration(), n => n, id => id, n => n, id => id, n => n.Id!, n => n.Timestamp!, _ => default, TimeSpan.FromMinutes(5)));
        var first = await notes.CreateAsync(new Note(null, "1", "a", "first", null), CancellationToken.None);

        // The second command re-creates an existing note, so the batch fails and the new "second"
        // note must not be kept either.
        await Assert.ThrowsAsync<DBConcurrencyException>(() => notes.ExecuteBatchAsync(
            [DocumentDatabaseBatchCommand.Create(new Note(null, "1", "b", "second", null)), DocumentDatabaseBatchCommand.Create(first)], CancellationToken.None));
        Assert.Equal(["first"], (await notes.GetAllAsync(CancellationToken.None)).Select(n => n.Text));

        // Deleting and creating in one batch succeeds together, leaving only "third".
        await notes.ExecuteBatchAsync([DocumentDatabaseBatchCommand.Delete(first), DocumentDatabaseBatchCommand.Create(new Note(null, "2", "c", "third", null))], CancellationToken.None);
        Assert.Equal(["third"], (await notes.GetAllAsync(CancellationToken.None)).Select(n => n.Text));
    }

    private static DocumentDatabase ConfigureNotes(ProgramServices services)
    {
        var database = services.Get<DocumentDatabase>();
        database.Configure(Note.Configuration());
        return database;
    }

    /// <summary>
    /// Timestamp is kept out of the stored body and filled from the document metadata.
    /// </summary>
    private record Note(string? Id, string Owner, string Key, string Text, RandomSequence? Timestamp)
    {
        /// <summary>
        /// A new document gets RandomSequence.CreateNew(); an update parses the current timestamp
        /// and takes Next(), so each write yields a new value that later writes are compared
        /// against.
        /// </summary>
        public static DocumentConfiguration<Note> Configuration() => DocumentConfiguration.Create<Note>()
            .SetDocumentType("TestNote")
            .SetId(n => n.Id)
            .SetOwner(n => n.Owner)
            .SetKey(n => n.Key)
            .SetComputedTimestamp(n => n.Timestamp?.Format(), t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
            .DoNotSerialize(n => n.Timestamp)
            .SetUpdateDocumentMetadata((n, dm) => n with { Id = dm.Id, Timestamp = RandomSequence.Parse(dm.Timestamp!) });
    }
}
