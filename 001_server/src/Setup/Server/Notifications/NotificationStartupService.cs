/*
 * Starts notification housekeeping when the server starts. A first garbage collection of
 * notifications runs at once, a timer repeats it once a day, and forwarding of saved-notification
 * events begins. Each collection run is started without awaiting and shares one linked
 * cancellation source. StopAsync cancels that source and then stops the long-running task runner,
 * and it relies on StartAsync having run first.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.StartupServices;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Notifications;

public class NotificationStartupService : IStartupService
{
    private readonly NotificationService _notificationService;

    private readonly NotificationsSavedService _notificationsSavedService;

    private readonly LongRunningTaskRunner _longRunningTaskRunner;

    private readonly ILogger<NotificationStartupService> _logger;

    private CancellationTokenSource? _cancellationTokenSource;

    private System.Timers.Timer? _notificationTimer;

    /// <summary>
    /// One day in milliseconds, 86,400,000, the unit System.Timers.Timer takes for its interval.
    /// </summary>
    private readonly double _checkInterval = TimeSpan.FromDays(1).TotalMilliseconds;

    public NotificationStartupService(
        NotificationService notificationService,
        NotificationsSavedService notificationsSavedService,
        LongRunningTaskRunner longRunningTaskRunner,
        ILoggerFactory loggerFactory)
    {
        _notificationService = notificationService;
        _notificationsSavedService = notificationsSavedService;
        _longRunningTaskRunner = longRunningTaskRunner;
        _logger = loggerFactory.CreateLogger<NotificationStartupService>();
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Linked, so either host cancellation or StopAsync ends collections that are still
        // running.
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        _notificationTimer = new System.Timers.Timer(_checkInterval);
        _notificationTimer.Elapsed += NotificationTimer_Elapsed;
        _notificationTimer.Start();

        // Not awaited; StartAsync reports success without waiting for this first run to finish.
        _notificationService.CollectGarbageAsync(isFirstRun: true, _cancellationTokenSource.Token).Forget();
        _notificationsSavedService.Start();

        return Task.FromResult(StartupServiceStartResult.Success);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _cancellationTokenSource!.CancelAsync().ConfigureAwait(false);

        await _longRunningTaskRunner.StopAsync().ConfigureAwait(false);
    }

    private void NotificationTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // The catch only sees exceptions thrown before the call returns its task; failures after
        // that are not caught here.
        try
        {
            _notificationService.CollectGarbageAsync(isFirstRun: false, _cancellationTokenSource!.Token).Forget();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while deleting old notifications");
        }
    }
}
