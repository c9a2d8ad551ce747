/*
 * Runs IUserService.RemoveAllDeletedUserReferencesAsync in the background about once a minute,
 * through the scoped task runner. StartAsync arms a one-shot timer. Each elapsed run does the work
 * and then re-arms the timer in its finally block, so runs never overlap and each starts one
 * minute after the last one ended. StopAsync sets _disposed and disposes the timer. Both the
 * handler and its finally check _disposed so that no work starts and no re-arm happens after that.
 */
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using System.Timers;

namespace Oblatix.CyveTor.Server.Users;

public class DeleteDeletedUserReferencesService : IStartupService
{
    private readonly IScopedTaskRunner _scopedTaskRunner;
    private readonly System.Timers.Timer _timer;
    private bool _disposed;

    public DeleteDeletedUserReferencesService(IScopedTaskRunner scopedTaskRunner)
    {
        _scopedTaskRunner = scopedTaskRunner;

        // AutoReset is off, so the timer fires once per Start. Timer_Elapsed restarts it by hand.
        _timer = new System.Timers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds) { AutoReset = false };
        _timer.Elapsed += (_, _) => Timer_Elapsed();
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Once stopped, the service cannot be started again.
        if (_disposed)
            throw new InvalidOperationException("Object already disposed.");

        _timer.Start();

        return Task.FromResult(StartupServiceStartResult.Ok);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (!_disposed)
        {
            _disposed = true;
            _timer.Dispose();
        }
        // The cancellation token is not used, and stopping does not wait for a run that is in
        // progress.
        return Task.FromResult(true);
    }

    /// <summary>
    /// async void: every exception has to be caught here, because the caller cannot observe it.
    /// </summary>
    private async void Timer_Elapsed()
    {
        if (_disposed)
            return;

        try
        {
            using (Profiler.NewTask("RemoveUserReferences"))
            {
                // The runner supplies the IUserService instance for each run. The work is given
                // CancellationToken.None, so stopping the service does not cancel it.
                await _scopedTaskRunner.ExecuteAsync<IUserService>(
                    service => service.RemoveAllDeletedUserReferencesAsync(CancellationToken.None),
                    CancellationToken.None);
            }
        }
        catch (OperationCanceledException)
        {
            ApplicationLog.WriteInfo("Delete cancelled.");
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
        finally
        {
            // Re-arming here means a failed run is still retried after the next interval.
            if (!_disposed)
                _timer.Start();
        }
    }
}
