using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Shared.StartupServices;

/// <summary>
/// Starts the startup services in their registration order and stops the started ones in reverse order. Each service
/// is created when its turn comes, so it can depend on what the services before it set up.
/// </summary>
public class StartupServiceController(IEnumerable<Lazy<IStartupService>> startupServices, ILogger<StartupServiceController> logger)
{
    private readonly Stack<IStartupService> _startedServices = new();

    /// <summary>
    /// Starts the services; false where one of them says that the server is to exit instead.
    /// </summary>
    public async Task<bool> StartAllServicesAsync(CancellationToken cancellationToken)
    {
        foreach (var lazyStartupService in startupServices)
        {
            var startupService = lazyStartupService.Value;
            var result = await startupService.StartAsync(cancellationToken).ConfigureAwait(false);
            lock (_startedServices)
            {
                _startedServices.Push(startupService);
            }

            logger.LogInformation("Startup service {StartupService}: {Result}", startupService.GetType().Name, result);
            if (result == StartupServiceStartResult.ExitInstantly)
            {
                return false;
            }
        }

        return true;
    }

    public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        while (true)
        {
            IStartupService startupService;
            lock (_startedServices)
            {
                if (!_startedServices.TryPop(out startupService!))
                {
                    return;
                }
            }

            try
            {
                await startupService.StopAsync(cancellationToken).WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogError(exception, "Stopping startup service {StartupService} failed", startupService.GetType().Name);
            }
        }
    }
}
