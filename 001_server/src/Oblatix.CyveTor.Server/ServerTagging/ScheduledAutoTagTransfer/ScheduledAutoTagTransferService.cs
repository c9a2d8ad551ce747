/*
 * Transfers each user's autotags for the previous local day into that user's server tag timeline.
 * RunAsync opens a scope for each tenant when multitenancy is enabled, or one system scope over
 * all users otherwise. RunForTenantAsync then walks the users through TransferDayAsync. Per-user
 * progress, retry waits and tenant holds live in the shared ScheduledAutoTagTransferState. The
 * last fully processed date is stored in app settings so a finished day is not repeated. A day
 * stays open for a later call until every user is done.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.ServerTagging.ScheduledAutoTagTransfer;

public class ScheduledAutoTagTransferService
{
	/// <summary>
	/// The number of Failed outcomes in a row, with no Done between them, after which the tenant is
	/// held and its remaining users are not tried in this pass.
	/// </summary>
	private const int ConsecutiveFailuresBeforeHold = 3;

	private readonly GlobalAppSettings _appSettings;
	private readonly IUserDatabase _userDatabase;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly ITenantAccessor _tenantAccessor;
	private readonly UserContextFactory _userContextFactory;
	private readonly IUserContextScopeFactory _userContextScopeFactory;
	private readonly AutoTagTimelineReader _autoTagTimelineReader;
	private readonly AutoTagActivityReader _autoTagActivityReader;
	private readonly ServerTagTimelineService _tagTimelineService;
	private readonly AutoTagTransferBackgroundRunner _backgroundRunner;
	private readonly NotificationService _notificationService;
	private readonly ScheduledAutoTagTransferState _state;
	private readonly TimeProvider _timeProvider;
	private readonly ILogger<ScheduledAutoTagTransferService> _logger;

	public ScheduledAutoTagTransferService(
		GlobalAppSettings appSettings,
		IUserDatabase userDatabase,
		IMultitenancySettings multitenancySettings,
		ITenantAccessor tenantAccessor,
		UserContextFactory userContextFactory,
		IUserContextScopeFactory userContextScopeFactory,
		AutoTagTimelineReader autoTagTimelineReader,
		AutoTagActivityReader autoTagActivityReader,
		ServerTagTimelineService tagTimelineService,
		AutoTagTransferBackgroundRunner backgroundRunner,
		NotificationService notificationService,
		ScheduledAutoTagTransferState state,
		TimeProvider timeProvider,
		ILogger<ScheduledAutoTagTransferService> logger
	)
	{
		_appSettings = appSettings;
		_userDatabase = userDatabase;
		_multitenancySettings = multitenancySettings;
		_tenantAccessor = tenantAccessor;
		_userContextFactory = userContextFactory;
		_userContextScopeFactory = userContextScopeFactory;
		_autoTagTimelineReader = autoTagTimelineReader;
		_autoTagActivityReader = autoTagActivityReader;
		_tagTimelineService = tagTimelineService;
		_backgroundRunner = backgroundRunner;
		_notificationService = notificationService;
		_state = state;
		_timeProvider = timeProvider;
		_logger = logger;
	}

	public async Task RunAsync(CancellationToken cancellationToken)
	{
		// Archived users are excluded. With multitenancy, each returned user is treated as a
		// tenant of its own.
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);

		if (_multitenancySettings.Enabled)
		{
			foreach (var tenant in users)
			{
				try
				{
					var tenantUserContext = await _userContextFactory.CreateAsync(tenant, cancellationToken).ConfigureAwait(false);
					using (_userContextScopeFactory.Create(tenantUserContext))
					{
						// Only the tenant user itself is passed, so the per-user loop handles one
						// user inside that tenant's scope.
						await RunForTenantAsync([tenant], cancellationToken).ConfigureAwait(false);
					}
				}
				catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
				{
					throw;
				}
				catch (Exception e)
				{
					// An error opening one tenant is logged and the loop moves on to the next.
					// Only a cancellation requested through the token escapes.
					_logger.LogError(e, "Error opening tenant '{Tenant}' for the scheduled autotag transfer", tenant.UserId);
				}
			}
		}
		else
		{
			using (_userContextScopeFactory.CreateSystem())
			{
				// Without multitenancy, all users share the system scope and a single
				// processed-date marker.
				await RunForTenantAsync(users, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	private async Task RunForTenantAsync(IReadOnlyList<ServerUser> users, CancellationToken cancellationToken)
	{
		// Read from the scope opened by RunAsync, so this names the tenant whose settings and hold
		// state apply.
		var tenant = _tenantAccessor.Tenant;

		try
		{
			if (_state.IsTenantHeld(tenant))
			{
				return;
			}

			var snapshot = _appSettings.GetSnapshot();
			// Yesterday is computed in local time with the configured day start shift, so the
			// shift decides which date counts as yesterday.
			var yesterday = TimeProviderExtensions.GetLocalYesterday(_timeProvider, snapshot.GetDayStartShift());

			// The day is already recorded as processed, so nothing runs again until the local date
			// moves on.
			if (snapshot.GetAutoTagTransferSchedulingLastProcessedDate() >= yesterday)
			{
				return;
			}

			_logger.LogInformation("[autotag] scheduled transfer of {Date} for tenant '{Tenant}'", yesterday, tenant.UserId);

			var everyoneDone = await TransferDayAsync(users, yesterday, tenant, cancellationToken).ConfigureAwait(false);

			// The processed date is saved only when every user is done. Otherwise, users already
			// marked done are skipped through the state on the next try.
			if (!everyoneDone)
			{
				_logger.LogInformation("[autotag] scheduled transfer of {Date} for tenant '{Tenant}' left for a later tick", yesterday, tenant.UserId);
				return;
			}

			await SaveLastProcessedDateAsync(yesterday).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception e)
		{
			// Errors are logged rather than thrown, so one tenant cannot stop the others.
			_logger.LogError(e, "Error running scheduled autotag transfer for tenant '{Tenant}'", tenant.UserId);
		}
	}

	/// <summary>
	/// Returns true only if, after this pass, no user is waiting, busy or failed without being
	/// done, and no hold was triggered. Example: the outcomes Failed, Skipped, Failed, Failed reach
	/// three in a row, because Skipped leaves the counter alone. The tenant is then held and false
	/// is returned.
	/// </summary>
	private async Task<bool> TransferDayAsync(IReadOnlyList<ServerUser> users, DateOnly date, Tenant tenant, CancellationToken cancellationToken)
	{
		var everyoneDone = true;
		var consecutiveFailures = 0;

		foreach (var user in users)
		{
			cancellationToken.ThrowIfCancellationRequested();

			if (_state.IsDone(user.UserId, date))
			{
				continue;
			}

			// A user inside a retry wait keeps the day open without being attempted now.
			if (_state.IsWaitingToRetry(user.UserId, date))
			{
				everyoneDone = false;
				continue;
			}

			var result = await TransferDayForUserAsync(user, date, cancellationToken).ConfigureAwait(false);

			switch (result)
			{
				case UserOutcome.Done:
					_state.Done(user.UserId, date);
					// Only a completed transfer resets the failure streak. Skipped, Busy and
					// Canceled leave it unchanged.
					consecutiveFailures = 0;
					break;
				case UserOutcome.Skipped:
					_state.Done(user.UserId, date);
					break;
				// A canceled run is recorded in the state but does not by itself keep the day
				// open.
				case UserOutcome.Canceled:
					_state.RunCanceled(user.UserId, date);
					break;
				case UserOutcome.Busy:
					everyoneDone = false;
					break;
				case UserOutcome.Failed:
					_state.RunFailed(user.UserId, date);
					// The day stays open unless the state counts the user as done after recording
					// this failure.
					everyoneDone &= _state.IsDone(user.UserId, date);
					consecutiveFailures += 1;
					break;
			}

			if (consecutiveFailures >= ConsecutiveFailuresBeforeHold)
			{
				_logger.LogWarning(
					"[autotag] scheduled transfer for tenant '{Tenant}' stopped after {Count} failures in a row",
					tenant.UserId,
					consecutiveFailures);
				// Holding the tenant makes later RunForTenantAsync calls return early for it.
				_state.HoldTenant(tenant);
				return false;
			}
		}

		return everyoneDone;
	}

	/// <summary>
	/// Runs one user's day inside that user's context scope and maps the path taken to a
	/// UserOutcome. Anything with nothing to transfer is Skipped, which the caller marks as done.
	/// </summary>
	private async Task<UserOutcome> TransferDayForUserAsync(ServerUser user, DateOnly date, CancellationToken cancellationToken)
	{
		try
		{
			var userContext = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);
			using (_userContextScopeFactory.Create(userContext))
			{
				var snapshot = _appSettings.GetSnapshot();

				// Settings are read inside the user's scope. An unset start date, or a day before
				// it, means the schedule does not cover this day.
				var startDate = snapshot.GetAutoTagTransferSchedulingStartDate();
				if (!startDate.HasValue || date < startDate.Value)
				{
					return UserOutcome.Skipped;
				}

				var autoTagTimeline = await _autoTagTimelineReader.GetAutoTagTimelineAsync(user.UserId, TimelineAccessType.ReadWrite, cancellationToken).ConfigureAwait(false);

				if (autoTagTimeline is null)
				{
					return UserOutcome.Skipped;
				}

				// Checked before the tag timeline is ensured, so an empty day does not create a
				// tag timeline.
				if (!await HasAutoTagsAsync(autoTagTimeline, date, snapshot, cancellationToken).ConfigureAwait(false))
				{
					return UserOutcome.Skipped;
				}

				var tagTimeline = await _tagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user.UserId, cancellationToken).ConfigureAwait(false);

				if (tagTimeline is null)
				{
					return UserOutcome.Skipped;
				}
				// WaitAsync lets cancellation end the wait with an OperationCanceledException,
				// which is rethrown below. It does not itself cancel the background run.
				var task = _backgroundRunner.RunDayAsync(user, date, autoTagTimeline.TimelineKey, tagTimeline.TimelineKey)
					.WaitAsync(cancellationToken)
					.ConfigureAwait(false);

				var result = await task;
				// Canceled and Error map directly. Every other result counts as Done.
				return result switch
				{
					LongRunningTaskResult.Canceled => UserOutcome.Canceled,
					LongRunningTaskResult.Error => UserOutcome.Failed,
					_ => UserOutcome.Done,
				};
			}
		}
		catch (TaskAlreadyRunningException)
		{
			// a transfer is already running, a later tick completes this day
			_logger.LogInformation(
				"[autotag] scheduled transfer for user {UserId} skipped, a transfer is already in progress",
				user.UserId);
			return UserOutcome.Busy;
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception e)
		{
			// Any other exception counts toward the failure streak in TransferDayAsync and
			// triggers the user notification.
			_logger.LogError(e, "Error starting scheduled autotag transfer for user {UserId}", user.UserId);
			await NotifyFailedBeforeRunAsync(user.UserId, date).ConfigureAwait(false);
			return UserOutcome.Failed;
		}
	}

	/// <summary>
	/// The background runner reports its own failures through a notification. A failure that happens before the run starts has no background task to report it, so it is reported here instead.
	/// </summary>
	private async Task NotifyFailedBeforeRunAsync(int userId, DateOnly date)
	{
		try
		{
			// No cancellation token is used, and any error is only logged, so notifying cannot
			// change the Failed outcome.
			await _notificationService.CreateAsync(
				AutoTagTransferBackgroundRunner.CreateDailyFailedNotification(userId, date),
				CancellationToken.None
			).ConfigureAwait(false);
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Error notifying user {UserId} of a failed autotag transfer", userId);
		}
	}

	private async Task<bool> HasAutoTagsAsync(Timeline autoTagTimeline, DateOnly date, IGlobalAppSettingsSnapshot snapshot, CancellationToken cancellationToken)
	{
		var dayStartShift = snapshot.GetDayStartShift();

		// The window runs from the real start to the real end of the day, using the same day start
		// shift that picked the date.
		var activities = await _autoTagActivityReader.GetActivitiesAsync(
			autoTagTimeline,
			date.RealDayStartTime(dayStartShift),
			date.RealDayEndTime(dayStartShift),
			null!,
			cancellationToken
		).ConfigureAwait(false);

		return activities.Length > 0;
	}

	private async Task SaveLastProcessedDateAsync(DateOnly day)
	{
		// With multitenancy, the updater is taken while the tenant's scope from RunAsync is open.
		// Without it, the global scope is written, matching the single marker shared by all users.
		var updater = _multitenancySettings.Enabled
			? await _appSettings.GetUpdaterAsync(CancellationToken.None).ConfigureAwait(false)
			: await _appSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None).ConfigureAwait(false);

		using (updater)
		{
			updater.SetAutoTagTransferSchedulingLastProcessedDate(day);
			// No cancellation token is passed, so once every user is done the marker is committed
			// even if cancellation was requested meanwhile.
			await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Done resets the failure streak. Skipped is marked done without a transfer. Busy keeps the
	/// day open. Canceled and Failed are recorded through the state.
	/// </summary>
	private enum UserOutcome
	{
		Done,
		Skipped,
		Busy,
		Canceled,
		Failed,
	}
}
