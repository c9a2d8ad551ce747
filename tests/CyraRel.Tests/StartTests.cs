/*
 * Starts the server as a separate process through ServerProcess and checks its startup from
 * outside. The checks cover answering HTTP, taking the port from its settings file, starting over
 * a database that already holds a lock row, and refusing the install command. Each test makes its
 * own ServerProcess and waits until it is listening or has exited. It then checks the captured
 * console output, exit code or log file under the process's data folder, and the process is
 * disposed when the test ends.
 */
using System.Net;
using Microsoft.Data.Sqlite;

namespace CyraRel.Tests;

public class StartTests
{
    [Fact]
    public async Task Server_starts_answers_started_and_stops_on_ctrl_c()
    {
        using var server = new ServerProcess();
        await server.WaitUntilListeningAsync();

        var request = new HttpRequestMessage(HttpMethod.Get, "/") { Headers = { { "CyveTor-Refresh", "true" } } };
        var response = await server.Client.SendAsync(request);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("Started", await response.Content.ReadAsStringAsync());
        // The process's console output must name the loopback address with the port this
        // ServerProcess reports.
        Assert.Contains($"Listening on: http://127.0.0.1:{server.Port}/", server.Output);
        // StopAsync gives the exit code, which must be 0; the stop message is looked for only
        // after the process has ended.
        Assert.Equal(0, await server.StopAsync());
        Assert.Matches(@"CyveTor Server \S+ stopped\.", server.Output);
        // The log is read from Logs/CyraRel.log under the data folder after stopping, so the
        // startup service line must have been written by then.
        Assert.Contains("Startup service WebHostStartupService: Started",
            await File.ReadAllTextAsync(Path.Combine(server.DataDir, "Logs", "CyraRel.log")));
    }

    [Fact]
    public async Task Settings_file_in_the_data_folder_wins_over_the_environment()
    {
        // The port is chosen before the process exists because the prepare callback must write it
        // into the settings file before the server starts.
        var port = ServerProcess.FreePort();
        using var server = new ServerProcess(prepare: s => File.WriteAllText(Path.Combine(s.DataDir, "CyraRelSettings.json"),
            $$"""{ "web": { "host": { "portNumber": {{port}} } } }"""));
        await server.WaitUntilListeningAsync();

        // The server must listen on the port from CyraRelSettings.json, not on server.Port.
        Assert.Contains($"Listening on: http://127.0.0.1:{port}/", server.Output);
        // As a browser asks: a request without Accept is a tracker's, whose home needs a sign-in.
        var page = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/") { Headers = { { "Accept", "text/html" } } };
        Assert.Equal(HttpStatusCode.OK, (await new HttpClient().SendAsync(page)).StatusCode);
    }

    [Fact]
    public async Task Server_starts_on_a_database_that_holds_another_servers_lock()
    {
        // Servers sharing a database on Kubernetes leave such a row; outside a cluster the locking stays off.
        using var server = new ServerProcess(prepare: s =>
        {
            // Pooling=False makes disposing the connection close the SQLite file rather than keep
            // it in a pool while the server opens it.
            using var connection = new SqliteConnection($"Data Source={Path.Combine(s.DataDir, "CyraRel.db")};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE DatabaseLocks (Name TEXT NOT NULL PRIMARY KEY, Value TEXT NOT NULL);
                INSERT INTO DatabaseLocks VALUES ('DatabaseInitialization', '{"PodName":"other-server"}')
                """;
            command.ExecuteNonQuery();
        });

        // Reaching the listening state despite the DatabaseInitialization row is the whole check.
        await server.WaitUntilListeningAsync();
    }

    [Fact]
    public async Task Install_is_refused_outside_windows()
    {
        using var server = new ServerProcess("install");

        // No listening is awaited: the process is expected to end by itself with a non-zero exit
        // code.
        Assert.NotEqual(0, await server.WaitForExitAsync());
        Assert.Contains("Install is supported only on Windows", server.Output);
    }
}
