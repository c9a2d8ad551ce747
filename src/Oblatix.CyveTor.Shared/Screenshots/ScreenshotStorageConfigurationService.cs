using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Shared.Screenshots;

/// <summary>
/// Prepares the screenshot store at start, also where screenshots are off, so that turning them on at run time finds
/// it ready; and names the default storage provider. A store that cannot be written to is logged; the server starts anyway.
/// </summary>
public class ScreenshotStorageConfigurationService(
    IScreenshotStorageProvider storageProvider,
    ILogger<ScreenshotStorageConfigurationService> logger) : IStartupService
{
    /// <summary>
    /// The screenshot storage provider used where the settings name none.
    /// </summary>
    public static string DefaultProviderName { get; set; }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await storageProvider.EstablishStorageEnvironmentAsync(null, true, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            logger.LogError(e, "The screenshot store cannot be written to.");
        }

        return StartupServiceStartResult.Started;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
