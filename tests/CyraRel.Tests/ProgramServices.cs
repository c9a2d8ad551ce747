using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Runtime;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Setup;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Startup;
using Oblatix.CyveTor.Shared.StartupServices;

namespace CyraRel.Tests;

/// <summary>
/// The program's root container as Main builds it (default settings, the given settings on top, StartupHandler,
/// AutofacConfiguratorFactory), in this process, with its storage started as the first startup service does.
/// </summary>
public sealed class ProgramServices : IAsyncDisposable
{
    /// <summary>
    /// Each test run adds its own database name to this server.
    /// </summary>
    public const string PostgreSqlServer = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";

    private readonly IDisposable _startupServices;
    private readonly IServiceProvider _services;

    private ProgramServices(string dataDir, JObject settings)
    {
        // This is static, so it stays set for every later instance in the process.
        StorageConfigurationStartupService.DefaultProviderName = "SQLite";
        AppSettings = new GlobalAppSettings();
        // The defaults come first, so the given settings, added next, override them.
        AppSettings.AddReadOnlySource(new MemorySettingsSource(new DynamicSettings(new DefaultServerSettings().GetValues())));
        // Written into the given settings, so the caller's data folder always wins over any
        // dataDir there.
        settings["dataDir"] = dataDir;
        AppSettings.AddReadOnlySource(new MemorySettingsSource(new DynamicSettings(settings)));
        ServerAppSettingsDefaults.SetServerDefaults(AppSettings);
        // Disposed in DisposeAsync, after the container.
        _startupServices = StartupHandler.OnAppSettingsInitialized(AppSettings, [], "CyraRelTest");
        _services = AutofacConfiguratorFactory.Create(AppSettings, new ServerStartupArguments([]), AppSettings.GetSnapshot().CreateServer()).Configure();
    }

    public GlobalAppSettings AppSettings { get; }

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// Builds the services on the data folder (and, for PostgreSQL, on the database) and starts the storage.
    /// </summary>
    public static async Task<ProgramServices> StartAsync(string dataDir, string? postgreSqlDatabase = null)
    {
        var settings = postgreSqlDatabase == null
            ? new JObject()
            : new JObject { ["database"] = new JObject { ["provider"] = "PostgreSql", ["connectionString"] = $"{PostgreSqlServer};Database={postgreSqlDatabase}" } };
        var services = new ProgramServices(dataDir, settings);
        // Only the storage is started; no other startup service runs.
        await services.Get<StorageConfigurationStartupService>().StartAsync(CancellationToken.None);
        return services;
    }

    public async ValueTask DisposeAsync()
    {
        // Torn down in reverse order of creation: the container first, then what StartupHandler
        // set up.
        await _services.GetRequiredService<IContainer>().DisposeAsync();
        _startupServices.Dispose();
    }
}
