/*
 * Confirms AI tag drafts that stay unreviewed past a configured number of days, for every
 * non-archived user. AcceptDueDraftsAsync walks the users, opens a user context scope for each and
 * calls AcceptForUserAsync. That method reads the AI tagging settings, skips users the shared
 * AiTagAutoAcceptState marks as swept for today and the current delay, selects due drafts through
 * GetDueDrafts and GetCreatedDay, and confirms them one day at a time.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Ai.Tagging.Logging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Ai.Tagging;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Ai.Tagging;

public class AiTagAutoAcceptService
{
	private readonly AiTaggingService _taggingService;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly IUserDatabase _userDatabase;
	private readonly UserContextFactory _userContextFactory;
	private readonly IUserContextScopeFactory _userContextScopeFactory;
	private readonly AiTagAutoAcceptState _state;
	private readonly TimeProvider _timeProvider;
	private readonly ILogger<AiTagAutoAcceptService> _logger;

	public AiTagAutoAcceptService(AiTaggingService taggingService,
		GlobalAppSettings globalAppSettings,
		IMultitenancySettings multitenancySettings,
		IUserDatabase userDatabase,
		UserContextFactory userContextFactory,
		IUserContextScopeFactory userContextScopeFactory,
		AiTagAutoAcceptState state,
		TimeProvider timeProvider,
		ILogger<AiTagAutoAcceptService> logger)
	{
		_taggingService = taggingService;
		_globalAppSettings = globalAppSettings;
		_multitenancySettings = multitenancySettings;
		_userDatabase = userDatabase;
		_userContextFactory = userContextFactory;
		_userContextScopeFactory = userContextScopeFactory;
		_state = state;
		_timeProvider = timeProvider;
		_logger = logger;
	}

	public async Task AcceptDueDraftsAsync(CancellationToken cancellationToken)
	{
		// Without multitenancy, a disabled auto-accept in the global-scope settings ends the call
		// before any user is loaded; otherwise the check is left to AcceptForUserAsync, which
		// reads settings inside each user's scope.
		if (!_multitenancySettings.Enabled)
		{
			var settings = _globalAppSettings.GetSnapshotForGlobalScope().GetAiTaggingSettings();
			if (GetAutoAcceptAfterDays(settings) is null)
			{
				return;
			}
		}

		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken)
			.ConfigureAwait(false);
		foreach (var user in users)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// A failure for one user is logged and the loop moves on to the next; cancellation
			// requested through the token is rethrown instead.
			try
			{
				var context = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);
				using var scope = _userContextScopeFactory.Create(context);
				await AcceptForUserAsync(user.UserId, cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				throw;
			}
			catch (Exception e)
			{
				_logger.LogError(e, "[ai-tag] accepting unreviewed drafts failed for user {UserId}", user.UserId);
			}
		}
	}

	private async Task AcceptForUserAsync(int userId, CancellationToken cancellationToken)
	{
		var appSettingsSnapshot = _globalAppSettings.GetSnapshot();
		var settings = appSettingsSnapshot.GetAiTaggingSettings();
		var autoAcceptAfterDays = GetAutoAcceptAfterDays(settings);
		if (autoAcceptAfterDays is null)
		{
			return;
		}
		var dayStartShift = appSettingsSnapshot.GetDayStartShift();

		var today = _timeProvider.GetLocalToday(dayStartShift);
		// A new day or a changed delay no longer matches the stored entry, so the drafts are read
		// again.
		if (_state.IsSwept(userId, today, autoAcceptAfterDays.Value))
		{
			return;
		}

		var draftsByDay = await _taggingService.GetDraftsByDayAsync(userId, dayStartShift, null, null, cancellationToken)
			.ConfigureAwait(false);
		var dueDrafts = GetDueDrafts(draftsByDay, dayStartShift, today, autoAcceptAfterDays.Value);
		// Any failed day sets this to false, which leaves the user unmarked so the next call
		// retries them.
		var everyDayConfirmed = true;
		foreach (var (date, activityIds) in dueDrafts)
		{
			try
			{
				var result = await _taggingService.ConfirmDraftsAsync(userId, activityIds, AiTagOutcomeOrigin.ConfirmedBySweep,
					cancellationToken).ConfigureAwait(false);
				if (result.Count > 0)
				{
					_logger.LogInformation("[ai-tag] accepted {Count} unreviewed draft(s) for user {UserId} on {Date}",
						result.Count, userId, date);
				}
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				throw;
			}
			catch (Exception e)
			{
				everyDayConfirmed = false;
				_logger.LogError(e, "[ai-tag] accepting unreviewed drafts failed for user {UserId} on {Date}", userId, date);
			}
		}
		if (everyDayConfirmed)
		{
			_state.Swept(userId, today, autoAcceptAfterDays.Value);
		}
	}

	private static int? GetAutoAcceptAfterDays(AiTaggingSettings? settings)
	{
		// Null settings, or tagging or review not enabled, return null, which callers treat as
		// auto-accept being off.
		if (settings?.Enabled != true || settings.Review?.Enabled != true)
		{
			return null;
		}

		return settings.Review.AutoAcceptAfterDays;
	}

	private DueDrafts[] GetDueDrafts(AiTagDayDrafts[] draftsByDay, DayStartShift dayStartShift, DateOnly today,
		int autoAcceptAfterDays)
	{
		// Example: with a delay of 2 days, lastDueDay is today minus 3, so a draft created three
		// days ago is due and one created two days ago is not.
		var lastDueDay = today.AddDays(-autoAcceptAfterDays - 1);
		// Drafts stay grouped under their report day but are filtered by their own created day;
		// days left with no due drafts are dropped.
		return draftsByDay
			.Select(d => new DueDrafts(d.Date, d.Drafts
				.Where(a => GetCreatedDay(a, dayStartShift) <= lastDueDay)
				.Select(a => a.ActivityId)
				.ToArray()))
			.Where(d => d.ActivityIds.Length > 0)
			.ToArray();
	}

	private record DueDrafts(DateOnly Date, int[] ActivityIds);

	private DateOnly GetCreatedDay(Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReportActivity draft, DayStartShift dayStartShift)
	{
		// The creation time is converted from UTC to the time provider's local time and shifted by
		// the day start; drafts without one fall back to their start time.
		if (draft.GetCreatedUtcTime() is { } createdUtcTime)
		{
			return new DateTimeOffset(createdUtcTime).ToLocalTime(_timeProvider).AsStartDateOnly(dayStartShift);
		}
		return draft.StartTime.AsStartDateOnly(dayStartShift);
	}
}
