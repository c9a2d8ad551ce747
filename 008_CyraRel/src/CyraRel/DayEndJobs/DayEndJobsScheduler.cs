/*
 * Runs three day-end jobs one after another on a repeating timer. The AsyncTaskScheduler calls
 * TickAsync, which runs auto-tag transfer, scheduled AI tagging and report emails, each through
 * the scoped task runner. TickAsync then returns Interval, or null once cancellation is requested.
 * A failing job is logged and the later jobs still run.
 */
using Oblatix.CyveTor.Server.Ai.Tagging.Scheduled;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.ServerTagging.ScheduledAutoTagTransfer;
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.DayEndJobs;

public class DayEndJobsScheduler
{
	public static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

	private readonly IScopedTaskRunner _scopedTaskRunner;
	private readonly ILogger<DayEndJobsScheduler> _logger;
	private readonly AsyncTaskScheduler _taskScheduler;

	public DayEndJobsScheduler(IScopedTaskRunner scopedTaskRunner, ILogger<DayEndJobsScheduler> logger)
	{
		_scopedTaskRunner = scopedTaskRunner;
		_logger = logger;
		// TickAsync is the scheduler's callback, and its TimeSpan? result is handed back to the
		// scheduler.
		_taskScheduler = new AsyncTaskScheduler(TickAsync);
	}

	public void Schedule(TimeSpan time)
	{
		_taskScheduler.Schedule(time);
	}

	public Task StopAsync() => _taskScheduler.StopAsync();

	private async Task<TimeSpan?> TickAsync(CancellationToken cancellationToken)
	{
		try
		{
			using var _ = Profiler.NewTask(nameof(DayEndJobsScheduler) + "." + nameof(TickAsync));

			// Each job is awaited before the next starts, so the three never overlap within a
			// tick.
			await RunJobAsync<ScheduledAutoTagTransferService>(svc => svc.RunAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
			await RunJobAsync<ScheduledAiTaggingService>(svc => svc.RunAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
			await RunJobAsync<ReportsEmailSender>(svc => svc.RunAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return null; }

		// This is reached even when jobs failed, because RunJobAsync logs those errors and does
		// not rethrow them.
		return Interval;
	}

	private async Task RunJobAsync<TJob>(Func<TJob, Task> runAsync, CancellationToken cancellationToken)
	{
		// Cancellation is rethrown so TickAsync can stop; any other exception is logged with the
		// job type name.
		try
		{
			await _scopedTaskRunner.ExecuteAsync(runAsync, cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error running day-end job {Job}", typeof(TJob).Name);
		}
	}
}
