/*
 * Runs a small temporary web app on the configured listen URL that answers every request with the
 * server starting page and the current database update state. This gives clients a response while
 * the database is created or upgraded. Start builds and starts the app and keeps it in a field.
 * Stop or Dispose takes it out, stops it and disposes it. A failure to start is only logged, which
 * leaves nothing for Stop to do.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AppSettings.ConfigurationSource;
using Oblatix.CyveTor.Shared.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Hosting.ServerStarting;

public class ServerStartingHost(WebHostConfiguration _configuration,
    ServerStartupArguments _startupArguments,
    GlobalAppSettings _globalAppSettings,
    DatabaseUpdateStateAccessor _databaseUpdateStateAccessor,
    ILogger<ServerStartingHost> _logger) : IDisposable
{
    private WebApplication? _application;

    public void Start(FileLoggerWriter fileLoggerWriter)
    {
        // Client host environments never get the starting page.
        if (HostEnvironment.Type == HostEnvironmentType.Client)
            return;
        WebApplication? application = null;
        try
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = _startupArguments.CommandLineArguments });
            // Because it is inserted first, the global app settings source has the lowest
            // priority, so the builder's default sources, such as command-line arguments, override
            // it.
            builder.Configuration.Sources.Insert(0, new GlobalAppSettingsConfigurationSource(_globalAppSettings));
            builder.Logging.ClearProviders().AddFileLogger(fileLoggerWriter);
            // Replaces the default lifetime so this temporary host neither waits for nor reacts to
            // process shutdown signals.
            builder.Services.AddSingleton<Microsoft.Extensions.Hosting.IHostLifetime, NoSignalsHostLifetime>();
            if (OperatingSystem.IsWindows())
                builder.WebHost.UseHttpSys();
            builder.WebHost.UseUrls(_configuration.ListenUrl);
            application = builder.Build();
            // This is a terminal handler: every path and method gets the 503 starting response
            // carrying the state name, for example Upgrading.
            application.Run(context => ServerStartingResponse.WriteAsync(context, _databaseUpdateStateAccessor.State.ToString()));
            application.Start();
            _application = application;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The server starting page is not available until the server starts");
            // The app can already exist if Start failed. It is disposed here because _application
            // was never set.
            if (application != null)
                DisposeApplication(application);
        }
    }

    public void Stop()
    {
        // Taking the field atomically means repeated or concurrent Stop and Dispose calls stop and
        // dispose the app at most once.
        var application = Interlocked.Exchange(ref _application, null);
        if (application == null)
            return;
        try
        {
            application.StopAsync().GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Stopping the server starting page failed");
        }
        // Disposal still runs when stopping failed.
        DisposeApplication(application);
    }

    public void Dispose() => Stop();

    private void DisposeApplication(WebApplication application)
    {
        try
        {
            application.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Disposing the server starting page failed");
        }
    }

    private sealed class NoSignalsHostLifetime : Microsoft.Extensions.Hosting.IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
