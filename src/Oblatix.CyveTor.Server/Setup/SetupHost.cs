/*
 * Builds and runs a separate web host for the setup pages on localhost at the configured port,
 * then blocks until that host shuts down. The caller's settings, startup arguments, runtime
 * context and file logger are registered as singletons, so the setup pages share them with the
 * database and administrator services registered here. The method returns false at once when the
 * host cannot start listening. Otherwise it returns true after shutdown, once the setup database
 * service provider has been uninitialized.
 */
using System.Reactive.Subjects;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Setup.Administrators;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup;

/// <summary>
/// Runs the setup pages (<c>CyraRel setup</c>) on this machine, at the server's port (setting
/// <c>web.host.portNumber</c>), until the exit page stops them; they work on the server's settings file and
/// database while the server is not running.
/// </summary>
public static class SetupHost
{
    public static bool Start(ServerStartupArguments startupArguments, GlobalAppSettings appSettings,
        FileLoggerWriter fileLoggerWriter, ServerRuntimeContext runtimeContext)
    {
        // The ??= sets the SQLite default only where nothing set a provider before; the
        // DatabaseSetupState below falls back to it when the settings name no provider.
        StorageConfigurationStartupService.DefaultProviderName ??= DatabaseProviderNames.Sqlite;
        var url = $"http://localhost:{new WebHostConfiguration(appSettings.GetSnapshot()).PortNumber}";

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = startupArguments.CommandLineArguments });
        builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
        // Clearing the providers first sends the host's log only to the file logger.
        builder.Logging.ClearProviders().AddFileLogger(fileLoggerWriter);
        builder.WebHost.UseUrls(url);
        // The framework's scripts (blazor.web.js) are static web assets: a build lists where they are, a publish copies them.
        builder.WebHost.UseStaticWebAssets();

        var services = builder.Services;
        services.AddRazorComponents().AddInteractiveServerComponents();
        services.AddAuthentication(SetupAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, SetupAuthenticationHandler>(SetupAuthenticationHandler.SchemeName, null);
        services.AddAuthorization();

        services.AddSingleton(appSettings);
        services.AddSingleton(startupArguments);
        services.AddSingleton(runtimeContext);
        services.AddSingleton<TranslationCache>();
        services.AddSingleton<LanguagesEnumerator>();
        services.AddSingleton<SettingsFileUpdater>();
        services.AddSingleton<DatabaseServiceProviderFactory>();
        // A single object backs both interfaces: the next registration resolves this initializer,
        // so the uninitialize call after shutdown acts on the instance the pages used.
        services.AddSingleton<ISetupDatabaseServiceProviderInitializer, SetupDatabaseServiceProviderInitializer>();
        services.AddSingleton<ISetupDatabaseServiceProvider>(sp => sp.GetRequiredService<ISetupDatabaseServiceProviderInitializer>());
        services.AddSingleton<DatabaseConnectionHandler>();
        // The provider is read from one settings snapshot, taken when the host is built.
        services.AddSingleton(new DatabaseSetupState
        {
            DatabaseProvider = appSettings.GetSnapshot().Get<string>("database.provider") ?? StorageConfigurationStartupService.DefaultProviderName
        });
        services.AddSingleton<SetupAuthenticationTypeReader>();
        services.AddSingleton<SetupAdministrationService>();
        services.AddSingleton<StartupServiceController>();
        services.AddSingleton<IObserver<LoadingContextChanged>>(new Subject<LoadingContextChanged>());
        services.AddConfigSummaries();

        var app = builder.Build();
        // Authentication runs before authorization so the user is known when access is checked;
        // antiforgery comes after both.
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapRazorComponents<SetupApp>().AddInteractiveServerRenderMode();

        try
        {
            // Start returns once the host listens, so a port that cannot be bound surfaces here as
            // the IOException caught below.
            app.Start();
        }
        catch (IOException e)
        {
            ConsoleWriter.Error($"Setup cannot listen at {url}: {e.Message}");
            return false;
        }

        ConsoleWriter.Info($"CyveTor Server Setup is running at {url}. Open it in a browser on this machine.");
        // Blocks the calling thread until the host stops, which the exit page brings about.
        app.WaitForShutdown();
        // The wait is synchronous because Start itself is synchronous.
        app.Services.GetRequiredService<ISetupDatabaseServiceProviderInitializer>().UninitializeAsync().GetAwaiter().GetResult();
        return true;
    }
}
