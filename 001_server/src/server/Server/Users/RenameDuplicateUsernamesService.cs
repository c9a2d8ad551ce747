/*
 * Renames duplicate usernames once, in the background, about 15 seconds after startup. StartAsync
 * fires RemoveDuplicateUsernamesAsync without awaiting it and returns at once. StopAsync cancels
 * the shared token source, which ends the delay or the rename and is logged as a cancellation.
 */
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Users;

public class RenameDuplicateUsernamesService : IStartupService
{
    private readonly IUserService _userService;
    /// <summary>
    /// One token source covers the whole service lifetime, and StopAsync is the only place that
    /// cancels it.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    public RenameDuplicateUsernamesService(IUserService userService)
    {
        _userService = userService;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Fire-and-forget: startup does not wait for the delay or the rename.
        RemoveDuplicateUsernamesAsync(_cancellationTokenSource.Token);
        return Task.FromResult(StartupServiceStartResult.Ok);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _cancellationTokenSource.Cancel();
        // Cancellation is only requested, and stopping does not wait for the rename to finish.
        return Task.FromResult(true);
    }

    /// <summary>
    /// async void, so every failure is caught and logged here rather than reaching the caller.
    /// </summary>
    private async void RemoveDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // If the service is stopped within these 15 seconds, the delay throws
            // OperationCanceledException and the rename is never attempted.
            await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);

            using (Profiler.NewTask("RenameDuplicateUsernamesService.RemoveDuplicateUsernames"))
                await _userService.RenameDuplicateUsernamesAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            ApplicationLog.WriteInfo("Renaming duplicate usernames cancelled.");
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }
}
