/*
 * Runs the auto-accept sweep in the background on an hourly schedule: StartAsync schedules the
 * first run with Interval, and each run executes AiTagAutoAcceptService through the scoped task
 * runner and returns the delay before the next run.
 */
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.StartupServices;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Ai.Tagging;

public class AiTagAutoAcceptStartupService : IStartupService
{
	private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

	private readonly IScopedTaskRunner _scopedTaskRunner;
	private readonly ILogger<AiTagAutoAcceptStartupService> _logger;
	private readonly AsyncTaskScheduler _scheduler;

	public AiTagAutoAcceptStartupService(IScopedTaskRunner scopedTaskRunner, ILogger<AiTagAutoAcceptStartupService> logger)
	{
		_scopedTaskRunner = scopedTaskRunner;
		_logger = logger;
		_scheduler = new AsyncTaskScheduler(AcceptAsync);
	}

	public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		_scheduler.Schedule(Interval);
		return Task.FromResult(StartupServiceStartResult.Started);
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		return _scheduler.StopAsync();
	}

	/// <summary>
	/// Returning Interval keeps the sweep going even after a logged failure, while returning null
	/// on requested cancellation ends the schedule.
	/// </summary>
	private async Task<TimeSpan?> AcceptAsync(CancellationToken cancellationToken)
	{
		try
		{
			// The same token is passed to the sweep, so a stop can cancel it partway through the
			// user list.
			await _scopedTaskRunner.ExecuteAsync<AiTagAutoAcceptService>(service => service.AcceptDueDraftsAsync(cancellationToken),
				cancellationToken: cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			return null;
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Error accepting unreviewed AI tag drafts");
		}
		return Interval;
	}
}
