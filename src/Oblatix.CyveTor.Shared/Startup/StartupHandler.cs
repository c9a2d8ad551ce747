using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Shared.Startup;

/// <summary>
/// Prepares the shared infrastructure of an application instance once its settings are known.
/// </summary>
public static class StartupHandler
{
    /// <summary>
    /// Opens the instance's log file (<c>{appInstanceName}.log</c> in the logs folder) for the application log and
    /// keeps the encryption key in the data folder. The result is also an <see cref="IServiceProvider"/> that gives the
    /// <see cref="FileLoggerWriter"/>; disposing it closes the log file.
    /// </summary>
    public static IDisposable OnAppSettingsInitialized(GlobalAppSettings appSettings, string[] args, string appInstanceName)
    {
        var snapshot = appSettings.GetSnapshot();
        var logFile = Path.Combine(snapshot.LogsDir(), appInstanceName + ".log");
        var serviceProvider = new ServiceCollection()
            .AddSingleton(_ => new FileLoggerWriter(logFile))
            .BuildServiceProvider();

        ApplicationLog.Writer = serviceProvider.GetRequiredService<FileLoggerWriter>();
        EncrpytionHelperInitializer.KeyFile = Path.Combine(snapshot.DataDir(), "CyraRel.key");
        ApplicationLog.WriteInfo($"{appInstanceName} {args.FirstOrDefault()} starting, data folder {snapshot.DataDir()}".Replace("  ", " "));
        return serviceProvider;
    }

    /// <summary>
    /// Called once the web host's services are built: the application log is written through its logging from then on.
    /// </summary>
    public static void OnServicesConfigured(IServiceProvider services)
    {
        ApplicationLog.UseLoggerFactory(services.GetRequiredService<ILoggerFactory>());
    }
}
