/*
 * Starts the day-end scheduler at startup with its first tick one minute out, stops it on
 * shutdown, and always reports a successful start.
 */
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.DayEndJobs;

public class DayEndJobsStartupService(DayEndJobsScheduler scheduler) : IStartupService
{
	public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		scheduler.Schedule(TimeSpan.FromMinutes(1));
		return Task.FromResult(StartupServiceStartResult.Ok);
	}

	public Task StopAsync(CancellationToken cancellationToken) => scheduler.StopAsync();
}
