/*
 * Covers setup both as a process and in-process. One test starts CyraRel with the setup argument
 * and probes its pages. The others start ProgramServices on a fresh data folder and drive the
 * services the setup pages use. They then release the database and start a normal server process
 * on that folder to check the outcome.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Security.SecurityTypes;
using Oblatix.CyveTor.Server.Setup;
using Oblatix.CyveTor.Server.Setup.Administrators;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.CyveTor.Shared.Runtime;

namespace CyraRel.Tests;

/// <summary>
/// xUnit runs tests of one collection one at a time, so these in-process ProgramServices starts do
/// not overlap with others in that collection.
/// </summary>
[Collection(nameof(ProgramServices))]
public class SetupTests
{
    [Fact]
    public async Task The_setup_pages_answer_and_open_their_interactive_connection()
    {
        using var setup = new ServerProcess("setup");
        HttpResponseMessage? overview = null;
        // Polls up to 600 times at 100 ms, about 60 seconds. A request that fails while the
        // process is still starting becomes null through ContinueWith instead of throwing, so the
        // loop retries.
        for (var tenths = 0; tenths < 600 && overview?.StatusCode != HttpStatusCode.OK; tenths++)
        {
            await Task.Delay(100);
            overview = await setup.Client.GetAsync("").ContinueWith(t => t.IsCompletedSuccessfully ? t.Result : null);
        }

        var page = await overview!.Content.ReadAsStringAsync();
        Assert.Contains("<title>CyveTor Server Setup</title>", page);
        Assert.Contains("_framework/blazor.web.js", page);
        Assert.Equal(HttpStatusCode.OK, (await setup.Client.GetAsync("_framework/blazor.web.js")).StatusCode);
        // The negotiate call that opens the interactive connection must answer with a
        // connectionToken.
        var negotiate = await setup.Client.PostAsync("_blazor/negotiate?negotiateVersion=1", null);
        Assert.Contains("connectionToken", await negotiate.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_server_starts_on_the_database_and_port_that_setup_chose()
    {
        var dataDir = Directory.CreateTempSubdirectory("cyrarel-test-").FullName;
        var port = ServerProcess.FreePort();
        await using (var services = await ProgramServices.StartAsync(dataDir))
        {
            var settingsFile = new SettingsFileUpdater(services.AppSettings);
            var database = new SetupDatabaseServiceProviderInitializer(
                new DatabaseServiceProviderFactory(services.AppSettings, new ServerStartupArguments([]), services.Get<ServerRuntimeContext>()));
            // A null result means the database connected and there is no page to navigate to.
            Assert.Null(await new DatabaseConnectionHandler(database, settingsFile, NullLogger<DatabaseConnectionHandler>.Instance)
                .ConnectOrGetNavigationUrlAsync(CancellationToken.None));
            using (var updater = await settingsFile.GetUpdaterAsync())
            {
                // The chosen port is written to the settings file and committed, so the later
                // process can read it there.
                updater.Update("web.host.portNumber", port.ToString());
                await updater.CommitAsync();
            }

            // The database is released before the block ends and before a separate process opens
            // the same folder.
            await database.UninitializeAsync(CancellationToken.None);
        }

        // ServerProcess also gives the process its own free port through the environment, yet the
        // check below expects the port that setup wrote.
        using (var server = new ServerProcess(dataDir: dataDir))
        {
            await server.WaitUntilListeningAsync();
            Assert.Contains($"Listening on: http://127.0.0.1:{port}/", server.Output);
        }

        // The folder was passed in, so ServerProcess leaves it and the test deletes it.
        Directory.Delete(dataDir, recursive: true);
    }

    [Fact]
    public async Task Setup_adds_a_classic_administrator_who_then_signs_in_on_the_server()
    {
        var dataDir = Directory.CreateTempSubdirectory("cyrarel-test-").FullName;
        TrackerServer.WriteSettings(dataDir, "");
        await using (var services = await ProgramServices.StartAsync(dataDir))
        {
            _ = new SettingsFileUpdater(services.AppSettings);
            var database = new SetupDatabaseServiceProviderInitializer(
                new DatabaseServiceProviderFactory(services.AppSettings, new ServerStartupArguments([]), services.Get<ServerRuntimeContext>()));
            // This test initializes the database that the administration services below read and
            // write.
            await database.InitializeAsync(CancellationToken.None);
            var administration = new SetupAdministrationService(database, new SetupAuthenticationTypeReader(database));

            // As the add-administrator page: the sign-in system, whether the user would be archived, then the adding.
            var type = await administration.GetAuthenticationTypeAsync();
            Assert.Equal("CyveTor", type);
            // The add-administrator page makes this check before adding, and it must answer false
            // for this user.
            Assert.False(await administration.WillAddedUserBeArchivedAsync(type, PasswordSignInServer.Username, CancellationToken.None));
            Assert.True((await administration.AddAdministratorAsync(type, PasswordSignInServer.Username, PasswordSignInServer.Password, CancellationToken.None)).IsSuccess());
            await database.UninitializeAsync(CancellationToken.None);
        }

        // The administrator gets a desktop client token at api/token, and signs in to the web pages.
        var server = new TrackerServer(new ServerProcess(dataDir: dataDir));
        await server.InitializeAsync();
        await server.DisposeAsync();
        Directory.Delete(dataDir, recursive: true);
    }
}
