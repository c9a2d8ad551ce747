using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Setup;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Shared.Runtime;

namespace CyraRel.Tests;

[Collection(nameof(ProgramServices))]
public class SetupTests
{
    [Fact]
    public async Task The_setup_pages_answer_and_open_their_interactive_connection()
    {
        using var setup = new ServerProcess("setup");
        HttpResponseMessage? overview = null;
        for (var tenths = 0; tenths < 600 && overview?.StatusCode != HttpStatusCode.OK; tenths++)
        {
            await Task.Delay(100);
            overview = await setup.Client.GetAsync("").ContinueWith(t => t.IsCompletedSuccessfully ? t.Result : null);
        }

        var page = await overview!.Content.ReadAsStringAsync();
        Assert.Contains("<title>CyveTor Server Setup</title>", page);
        Assert.Contains("_framework/blazor.web.js", page);
        Assert.Equal(HttpStatusCode.OK, (await setup.Client.GetAsync("_framework/blazor.web.js")).StatusCode);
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
            Assert.Null(await new DatabaseConnectionHandler(database, settingsFile, NullLogger<DatabaseConnectionHandler>.Instance)
                .ConnectOrGetNavigationUrlAsync(CancellationToken.None));
            using (var updater = await settingsFile.GetUpdaterAsync())
            {
                updater.Update("web.host.portNumber", port.ToString());
                await updater.CommitAsync();
            }

            await database.UninitializeAsync(CancellationToken.None);
        }

        using (var server = new ServerProcess(dataDir: dataDir))
        {
            await server.WaitUntilListeningAsync();
            Assert.Contains($"Listening on: http://127.0.0.1:{port}/", server.Output);
        }

        Directory.Delete(dataDir, recursive: true);
    }
}
