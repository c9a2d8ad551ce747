using Oblatix.CyveTor.Server.Ai.Tagging.Prompt;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.ServerTagging.ScheduledAutoTagTransfer;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Ai;
using Oblatix.CyveTor.Shared.Ai.Chat.Diagnostics;
using Oblatix.CyveTor.Shared.Ai.Tagging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Scheduled;

/// <summary>
/// Background scheduled run. For each tenant it goes through every user in turn and asks the model to tag
/// yesterday when that day is not done yet.
/// </summary>
public class ScheduledAiTaggingService
{
	/// <summary>
	/// The number of failed users in a row, with no Done in between, after which the tenant is
	/// held.
	/// </summary>
	private const int ConsecutiveFailuresBeforeHold = 3;

	/// <summary>
	/// Summary types the existence probe includes.
	/// </summary>
	private static readonly SummaryTypeModel[] ActivitySummaryTypes = Enum.GetValues<SummaryTypeModel>()
		.Where(x => x != SummaryTypeModel.Tag)
		.ToArray();

	/// <summary>
	/// Fields the existence probe reads.
	/// </summary>
	private static readonly FieldToInclude[] ActivityProbeFields = [];

	private readonly GlobalAppSettings _appSettings;
	private readonly IUserDatabase _userDatabase;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly ITenantAccessor _tenantAccessor;
	private readonly UserContextFactory _userContextFactory;
	private readonly IUserContextScopeFactory _userContextScopeFactory;
	private readonly ITagTimelineReader _tagTimelineReader;
	private readonly CombinedActivityReader _combinedActivityReader;
	private readonly IActivityReader _activityReader;
	private readonly AiTagPromptBuilder _promptBuilder;
	private readonly AiTagBackgroundRunner _backgroundRunner;
	private readonly AiChatClientFactory _chatClientFactory;
	private readonly ChatUsageLimits _usageLimits;
	private readonly NotificationService _notificationService;
	private readonly ScheduledAiTaggingState _state;
	private readonly ScheduledAutoTagTransferState _autoTagTransferState;
	private readonly TimeProvider _timeProvider;
	private readonly ILogger<ScheduledAiTaggingService> _logger;

	public ScheduledAiTaggingService(
		GlobalAppSettings appSettings,
		IUserDatabase userDatabase,
		IMultitenancySettings multitenancySettings,
		ITenantAccessor tenantAccessor,
		UserContextFactory userContextFactory,
		IUserContextScopeFactory userContextScopeFactory,
		ITagTimelineReader tagTimelineReader,
		CombinedActivityReader combinedActivityReader,
		IActivityReader activityReader,
		AiTagPromptBuilder promptBuilder,
		AiTagBackgroundRunner backgroundRunner,
		AiChatClientFactory chatClientFactory,
		ChatUsageLimits usageLimits,
		NotificationService notificationService,
		ScheduledAiTaggingState state,
		ScheduledAutoTagTransferState autoTagTransferState,
		TimeProvider timeProvider,
		ILogger<ScheduledAiTaggingService> logger)
	{
		_appSettings = appSettings;
		_userDatabase = userDatabase;
		_multitenancySettings = multitenancySettings;
		_tenantAccessor = tenantAccessor;
		_userContextFactory = userContextFactory;
		_userContextScopeFactory = userContextScopeFactory;
		_tagTimelineReader = tagTimelineReader;
		_combinedActivityReader = combinedActivityReader;
		_activityReader = activityReader;
		_promptBuilder = promptBuilder;
		_backgroundRunner = backgroundRunner;
		_chatClientFactory = chatClientFactory;
		_usageLimits = usageLimits;
		_notificationService = notificationService;
		_state = state;
		_autoTagTransferState = autoTagTransferState;
		_timeProvider = timeProvider;
		_logger = logger;
	}

	/// <summary>
	/// Key of the notification that tells the user why the scheduled run skipped a day.
	/// </summary>
	public static string SkippedNotificationKey(int userId)
	{
		// The key depends only on the user, so both skip reasons and every day share one key.
		return $"AiTaggingSkipped/{userId}";
	}

	public async Task RunAsync(CancellationToken cancellationToken)
	{
		if (_chatClientFactory.IsHidden())
		{
			return;
		}

		// Archived users are never tagged.
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken)
			.ConfigureAwait(false);

		if (_multitenancySettings.Enabled)
		{
			foreach (var tenant in users)
			{
				try
				{
					var userContext = await _userContextFactory.CreateAsync(tenant, cancellationToken).ConfigureAwait(false);

					using (_userContextScopeFactory.Create(userContext))
					{
						// In multitenant mode each entry is a tenant, and it is run as a
						// one-element list inside its own scope.
						await RunForTenantAsync(new[] { tenant }, cancellationToken).ConfigureAwait(false);
					}
				}
				catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
				{
					throw;
				}
				catch (Exception ex)
				{
					// A tenant that cannot be opened is logged, and the loop moves on to the next
					// tenant.
					_logger.LogError(ex, "Error opening tenant '{Tenant}' for scheduled AI tagging", tenant.UserId);
				}
			}
		}
		else
		{
			// Single-tenant installations run under the global scope and only have one user database, the users
			// are evaluated one by one inside it.
			using (_userContextScopeFactory.CreateSystem())
			{
				await RunForTenantAsync(users, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	private async Task RunForTenantAsync(IReadOnlyList<ServerUser> users, CancellationToken cancellationToken)
	{
		// The tenant comes from the ambient scope, so this method must run inside the scope opened
		// by RunAsync.
		var tenant = _tenantAccessor.Tenant;

		try
		{
			if (_state.IsTenantHeld(tenant))
			{
				return;
			}

			var snapshot = _appSettings.GetSnapshot();

			if (!_chatClientFactory.IsConfigured(snapshot))
			{
				return;
			}

			var settings = snapshot.GetAiTaggingSettings();

			if (!settings.Enabled)
			{
				return;
			}

			// The scheduled day is always yesterday.
			var day = _timeProvider.GetLocalYesterday(snapshot.GetDayStartShift());
			var lastProcessed = snapshot.GetAiTaggingSchedulingLastProcessedDate();

			// If yesterday is already recorded as processed, every tick returns here until the
			// local day rolls over.
			if (lastProcessed != null && lastProcessed >= day)
			{
				return;
			}

			_logger.LogInformation("[ai-tag] scheduled tagging of {Date} for tenant '{Tenant}'", day, tenant.UserId);

			// The last processed date moves only when every user is done. A partial day is retried
			// on a later tick, and the per-user state stops users who are already done from
			// running again.
			if (await TagDayAsync(users, day, tenant, cancellationToken).ConfigureAwait(false))
			{
				await SaveLastProcessedDateAsync(day).ConfigureAwait(false);
			}
			else
			{
				_logger.LogInformation("[ai-tag] scheduled tagging of {Date} for tenant '{Tenant}' left for a later tick", day, tenant.UserId);
			}
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error running scheduled AI tagging for tenant '{Tenant}'", tenant.UserId);
		}
	}

	/// <returns>Whether the day is done for all users.</returns>
	private async Task<bool> TagDayAsync(IReadOnlyList<ServerUser> users, DateOnly date, Tenant tenant, CancellationToken cancellationToken)
	{
		// Only Done resets this counter. Skipped and Busy leave it as it is, so fail, skip, fail,
		// fail still reaches the hold at three.
		var consecutiveFailures = 0;
		var doneForDay = true;

		foreach (var user in users)
		{
			cancellationToken.ThrowIfCancellationRequested();

			if (_state.IsDone(user.UserId, date))
			{
				continue;
			}

			if (_state.IsWaitingToRetry(user.UserId, date))
			{
				// Will be tried again a little later, which keeps the day's last processed date from advancing.
				doneForDay = false;

				continue;
			}

			var outcome = await TagDayForUserAsync(user, date, cancellationToken).ConfigureAwait(false);

			switch (outcome)
			{
				case UserOutcome.Done:
					_state.Done(user.UserId, date);
					consecutiveFailures = 0;
					break;
				case UserOutcome.Skipped:
					// Marks the user as done so the checks are not repeated every check period for the rest of the day.
					_state.Done(user.UserId, date);
					break;
				case UserOutcome.Busy:
					// A run is already in progress or the autotag transfer is pending, the user is tried again.
					doneForDay = false;
					break;
				case UserOutcome.FailedBeforeRun:
					// Starting the run failed before anything could be saved.
					doneForDay = false;
					consecutiveFailures++;
					break;
				case UserOutcome.FailedRun:
					_state.RunFailed(user.UserId, date);
					// RunFailed may or may not mark the user done for the date. Only when it does
					// is the day allowed to close; otherwise the last processed date stays where
					// it is.
					doneForDay &= _state.IsDone(user.UserId, date);
					consecutiveFailures++;
					break;
			}

			// The check runs after every user, so a hold leaves the rest of the list unvisited and
			// returns false, which keeps the last processed date from advancing.
			if (consecutiveFailures >= ConsecutiveFailuresBeforeHold)
			{
				// The same environment-wide failure can hit every user, so the rest of the day is left to a later
				// check period instead of repeating the same failed run for every user.
				_logger.LogWarning("[ai-tag] scheduled tagging for tenant '{Tenant}' stopped after {Count} failures in a row", tenant.UserId, consecutiveFailures);
				_state.HoldTenant(tenant);

				return false;
			}
		}

		return doneForDay;
	}

	private async Task<UserOutcome> TagDayForUserAsync(ServerUser user, DateOnly date, CancellationToken cancellationToken)
	{
		try
		{
			var userContext = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);

			using (_userContextScopeFactory.Create(userContext))
			{
				// This snapshot is read inside the user scope, so it can differ from the tenant
				// snapshot read in RunForTenantAsync.
				var snapshot = _appSettings.GetSnapshot();
				// Only days from the scheduling start date on are tagged.
				var startDate = snapshot.GetAiTaggingSchedulingStartDate();

				// A missing start date skips the user, and the user is then marked done for the
				// day.
				if (startDate == null || date < startDate.Value)
				{
					return UserOutcome.Skipped;
				}

				// A pending transfer is checked before a canceled or failed one, so the user waits
				// instead of being skipped while the transfer is still running.
				if (_autoTagTransferState.IsPending(user.UserId, date, snapshot))
				{
					// Waits until the autotag transfer of the day has finished.
					_logger.LogDebug("[ai-tag] scheduled run for user {UserId} waits for the autotag transfer of {Date}", user.UserId, date);

					return UserOutcome.Busy;
				}

				if (_autoTagTransferState.WasCanceled(user.UserId, date, snapshot))
				{
					_logger.LogDebug("[ai-tag] scheduled run for user {UserId} skipped, the autotag transfer of {Date} was canceled", user.UserId, date);

					return UserOutcome.Skipped;
				}

				var tagTimeline = await _tagTimelineReader.GetTagTimelineAsync(user.UserId, TimelineAccessType.Full, cancellationToken)
					.ConfigureAwait(false);

				if (tagTimeline == null)
				{
					return UserOutcome.Skipped;
				}

				if (!await HasActivityAsync(user.UserId, date, snapshot, cancellationToken).ConfigureAwait(false))
				{
					return UserOutcome.Skipped;
				}

				if (await HasDraftsAsync(tagTimeline, date, snapshot, cancellationToken).ConfigureAwait(false))
				{
					_logger.LogDebug("[ai-tag] scheduled run for user {UserId} skipped, {Date} already has drafts", user.UserId, date);

					return UserOutcome.Skipped;
				}

				var promptData = await _promptBuilder.BuildAsync(user.UserId, date, cancellationToken).ConfigureAwait(false);

				if (!promptData.HasAnythingToTag)
				{
					_logger.LogDebug("[ai-tag] scheduled run for user {UserId} skipped, nothing to tag on {Date}", user.UserId, date);

					return UserOutcome.Skipped;
				}

				// This check comes after the activity, draft and prompt checks, so the failure
				// notification is only sent when there would have been something to tag.
				if (_autoTagTransferState.HasFailed(user.UserId, date, snapshot))
				{
					// The autotag transfer failed for this day, so the user is notified instead of running on it.
					_logger.LogDebug("[ai-tag] scheduled run for user {UserId} skipped, the autotag transfer of {Date} failed", user.UserId, date);

					await NotifySkippedAsync(user.UserId, date, tagTimeline, key: "dayView.aiTaggingSkippedAutoTagCopyFailed", cancellationToken)
						.ConfigureAwait(false);

					return UserOutcome.Skipped;
				}

				var needsModel = promptData.NeedsModel;

				// The limit is only consulted when the model is needed. Runs that need no model go
				// ahead even when the limit is reached.
				if (needsModel && await _usageLimits.IsDailyLimitReachedAsync(user.UserId, cancellationToken).ConfigureAwait(false))
				{
					// Marks the user as done for the day instead of re-checking the limit every tick.
					_logger.LogDebug("[ai-tag] scheduled run for user {UserId} skipped, the daily AI usage limit is reached", user.UserId);

					await NotifySkippedAsync(user.UserId, date, tagTimeline, key: "dayView.aiTaggingSkippedDailyLimit", cancellationToken)
						.ConfigureAwait(false);

					return UserOutcome.Skipped;
				}

				// WaitAsync only stops this method waiting when the token is cancelled; the
				// background run it wraps is not cancelled by it and can keep going.
				var result = await _backgroundRunner.RunAsync(user, user.UserId, date).WaitAsync(cancellationToken).ConfigureAwait(false);

				// Every result other than Error counts as Done.
				return result == LongRunningTaskResult.Error ? UserOutcome.FailedRun : UserOutcome.Done;
			}
		}
		catch (TaskAlreadyRunningException)
		{
			_logger.LogInformation("[ai-tag] scheduled run for user {UserId} skipped, a run is already in progress", user.UserId);

			return UserOutcome.Busy;
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error starting scheduled AI tagging for user {UserId}", user.UserId);

			return UserOutcome.FailedBeforeRun;
		}
	}

	/// <summary>
	/// Whether the user has any activity on the day.
	/// </summary>
	private async Task<bool> HasActivityAsync(int userId, DateOnly date, IGlobalAppSettingsSnapshot snapshot, CancellationToken cancellationToken)
	{
		var (from, to) = AiTagPromptHelper.DayBounds(date, snapshot);

		return await _combinedActivityReader
			.GetAsync(ActivityProbeFields, from, to, userId, ActivitySummaryTypes, null, null, null, ActivityStatusFilter.Any, cancellationToken)
			.AnyAsync(cancellationToken)
			.ConfigureAwait(false);
	}

	private async Task<bool> HasDraftsAsync(Timeline tagTimeline, DateOnly date, IGlobalAppSettingsSnapshot snapshot, CancellationToken cancellationToken)
	{
		var (from, to) = AiTagPromptHelper.DayBounds(date, snapshot);
		var result = await _activityReader.GetBatchAsync(new GetActivitiesQuery.General(new[] { tagTimeline.TimelineKey }, from, to, null), cancellationToken)
			.ConfigureAwait(false);

		// A single draft inside the day bounds is enough to skip the whole day.
		return result.Activities.Values.Any(a => a.Status == TagActivityStatus.Draft);
	}

	/// <summary>
	/// Delivers the notification that tells the user why no run was started for the day.
	/// </summary>
	private Task NotifySkippedAsync(int userId, DateOnly date, Timeline tagTimeline, string key, CancellationToken cancellationToken)
	{
		return _notificationService.CreateAsync(
			CreateNotification.User(
				userId,
				SkippedNotificationKey(userId),
				NotificationType.Info,
				DayViewUrlHelper.Create(date, tagTimeline.TimelineKey),
				key,
				null),
			cancellationToken);
	}

	private async Task SaveLastProcessedDateAsync(DateOnly day)
	{
		// Marks the day as processed so the scheduled tagging does not run it again.
		var updater = _multitenancySettings.Enabled
			? await _appSettings.GetUpdaterAsync().ConfigureAwait(false)
			: await _appSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);

		using (updater)
		{
			updater.SetAiTaggingSchedulingLastProcessedDate(day);
			await updater.CommitAsync().ConfigureAwait(false);
		}
	}

	private enum UserOutcome
	{
		Done,
		Skipped,
		Busy,
		FailedBeforeRun,
		FailedRun
	}
}
