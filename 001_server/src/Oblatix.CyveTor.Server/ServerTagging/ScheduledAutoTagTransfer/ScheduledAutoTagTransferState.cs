/*
 * Adds schedule-aware queries to the day-end job state used by the scheduled autotag transfer.
 * Each query first requires the day to fall on or after the configured start date. It then
 * combines the last processed date from app settings with the per-user done, attempt and cancel
 * tracking from DayEndJobState.
 */
using System;
using Oblatix.CyveTor.Server.DayEndJobs;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.ServerTagging.ScheduledAutoTagTransfer;

public class ScheduledAutoTagTransferState : DayEndJobState
{
	public ScheduledAutoTagTransferState(TimeProvider timeProvider)
		: base(timeProvider)
	{
	}

	public bool IsPending(int userId, DateOnly date, IGlobalAppSettingsSnapshot snapshot)
	{
		// Pending means the day is scheduled, not yet covered by the stored last processed date,
		// and not done for this user. A day equal to that stored date counts as covered.
		return IsScheduled(date, snapshot)
			&& !(snapshot.GetAutoTagTransferSchedulingLastProcessedDate() >= date)
			&& !IsDone(userId, date);
	}

	public bool HasFailed(int userId, DateOnly date, IGlobalAppSettingsSnapshot snapshot)
	{
		return IsScheduled(date, snapshot) && IsOutOfAttempts(userId, date);
	}

	public bool WasCanceled(int userId, DateOnly date, IGlobalAppSettingsSnapshot snapshot)
	{
		return IsScheduled(date, snapshot) && IsCanceled(userId, date);
	}

	private static bool IsScheduled(DateOnly date, IGlobalAppSettingsSnapshot snapshot)
	{
		var startDate = snapshot.GetAutoTagTransferSchedulingStartDate();

		// An unset start date means nothing is scheduled. A date equal to the start date is
		// included.
		return startDate.HasValue && startDate.Value <= date;
	}
}
