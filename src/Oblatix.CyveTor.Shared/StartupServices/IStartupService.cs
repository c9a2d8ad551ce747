namespace Oblatix.CyveTor.Shared.StartupServices;

/// <summary>
/// A service that the server starts, in a fixed order, before it answers requests, and stops when it stops.
/// </summary>
public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
