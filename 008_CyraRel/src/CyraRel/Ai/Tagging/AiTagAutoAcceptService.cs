  /*
   * Periodically confirms AI tag drafts that a user has left unreviewed for longer than the
   * configured number of days, working through every non-archived user. AcceptDueDraftsAsync loops
   * over users and, for each one, opens a user context scope and calls AcceptForUserAsync, which
   * reads that user's settings, asks the shared sweep state whether today's run is already done,
   * loads the drafts grouped by day, picks the due ones and confirms them one day at a time. The
   * sweep state is marked only when every day's confirmation succeeds, so failed days are retried
   * on a later call.
   */
  using System;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;
  using Oblatix.CyveTor.Server.Ai.Tagging.Logging;
  using Oblatix.CyveTor.Server.Security;
  using Oblatix.CyveTor.Shared.Ai.Tagging;
  using Oblatix.CyveTor.Shared.AppSettings;
  using Oblatix.CyveTor.Shared.DayStartShifting;
  using Oblatix.CyveTor.Shared.Multitenancy;
  using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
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

    /// <summary>
    /// Cancellation through the token stops the whole loop, while any other failure for one user is
    /// logged and the loop moves on to the next user.
    /// </summary>
    public async Task AcceptDueDraftsAsync(CancellationToken cancellationToken)
    {
      // Single-tenant: resolve the setting now to skip the user loop outright when the
      // feature is off. Multitenant: the setting may differ per user, so resolve it inside
      // each user context.
      if (!_multitenancySettings.Enabled && GetAutoAcceptAfterDays(_globalAppSettings.GetSnapshotForGlobalScope().GetAiTaggingSettings()) is null)
      {
        return;
      }

      // Archived users are left out of the query, so their drafts are never auto-accepted.
      var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
      foreach (var user in users)
      {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
          var userContext = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);
          // The scope stays open across AcceptForUserAsync so that the settings snapshot read
          // there resolves for this user.
          using (_userContextScopeFactory.Create(userContext))
          {
            await AcceptForUserAsync(user.UserId, cancellationToken).ConfigureAwait(false);
          }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
          // Rethrown only when the caller's token was cancelled; an OperationCanceledException
          // from any other source falls through to the general handler and is logged like other
          // failures.
          throw;
        }
        catch (Exception exception)
        {
          _logger.LogError(exception, "[ai-tag] accepting unreviewed drafts failed for user {UserId}", user.UserId);
        }
      }
    }

    /// <summary>
    /// Returns early when the feature is off for this user, or when the state reports that today's
    /// sweep with this day count is already done.
    /// </summary>
    private async Task AcceptForUserAsync(int userId, CancellationToken cancellationToken)
    {
      var snapshot = _globalAppSettings.GetSnapshot();
      var autoAcceptAfterDays = GetAutoAcceptAfterDays(snapshot.GetAiTaggingSettings());
      if (autoAcceptAfterDays is null)
      {
        return;
      }

      var dayStartShift = snapshot.GetDayStartShift();
      // Today is taken with the user's day start shift, so it uses the same day boundaries as the
      // draft creation days it is compared against.
      var today = _timeProvider.GetLocalToday(dayStartShift);
      if (_state.IsSwept(userId, today, autoAcceptAfterDays.Value))
      {
        return;
      }

      // No date range is given, so drafts from every day are loaded and the due ones are filtered
      // in memory.
      var draftsByDay = await _taggingService.GetDraftsByDayAsync(userId, dayStartShift, fromDate: null, toDate: null, cancellationToken).ConfigureAwait(false);
      var dueDrafts = GetDueDrafts(draftsByDay, dayStartShift, today, autoAcceptAfterDays.Value);
      var success = true;
      foreach (var (date, activityIds) in dueDrafts)
      {
        try
        {
          // Each report day is confirmed as a separate batch, so a failure on one day does not
          // stop the other days.
          var confirmResult = await _taggingService.ConfirmDraftsAsync(userId, activityIds, AiTagOutcomeOrigin.ConfirmedBySweep, cancellationToken).ConfigureAwait(false);
          if (confirmResult.Count > 0)
          {
            _logger.LogInformation("[ai-tag] accepted {Count} unreviewed draft(s) for user {UserId} on {Date}", confirmResult.Count, userId, date);
          }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
          throw;
        }
        catch (Exception exception)
        {
          // A failed day is reported but does not mark the sweep as done, so the whole day is re-checked on the next cycle.
          success = false;
          _logger.LogError(exception, "[ai-tag] accepting unreviewed drafts failed for user {UserId} on {Date}", userId, date);
        }
      }

      if (success)
      {
        _state.Swept(userId, today, autoAcceptAfterDays.Value);
      }
    }

    /// <summary>
    /// Returns null, meaning the feature is off, when the settings are null, tagging is disabled,
    /// Review is null or review is disabled; otherwise it returns the review's AutoAcceptAfterDays
    /// value.
    /// </summary>
    private static int? GetAutoAcceptAfterDays(AiTaggingSettings? settings)
    {
      return settings is { Enabled: true, Review: { Enabled: true } } ? settings.Review.AutoAcceptAfterDays : null;
    }

    private DueDrafts[] GetDueDrafts(AiTagDayDrafts[] draftsByDay, DayStartShift dayStartShift, DateOnly today, int autoAcceptAfterDays)
    {
      // Example: with autoAcceptAfterDays 2 and today D, lastDueDay is D-3, so drafts created on
      // D-3 or earlier are due and drafts created on D-2 are kept for review.
      var lastDueDay = today.AddDays(-autoAcceptAfterDays - 1);
      // Drafts stay grouped under their report day, but whether a draft is due depends on the day
      // it was created, and report days with no due drafts are dropped.
      return draftsByDay
        .Select(dayDrafts => new DueDrafts(dayDrafts.Date, dayDrafts.Drafts
          .Where(activity => GetCreatedDay(activity, dayStartShift) <= lastDueDay)
          .Select(activity => activity.ActivityId)
          .ToArray()))
        .Where(dueDrafts => dueDrafts.ActivityIds.Length != 0)
        .ToArray();
    }

    private DateOnly GetCreatedDay(ActivityReportActivity activity, DayStartShift dayStartShift)
    {
      var createdUtcTime = activity.GetCreatedUtcTime();
      if (createdUtcTime is null)
      {
        // When an activity has no created time, its start time stands in for the creation day.
        return activity.StartTime.AsStartDateOnly(dayStartShift);
      }

      // The UTC created time is converted to local time through the injected time provider before
      // the day start shift is applied.
      return new DateTimeOffset(createdUtcTime.Value).ToLocalTime(_timeProvider).AsStartDateOnly(dayStartShift);
    }

    private record DueDrafts(DateOnly Date, int[] ActivityIds);
  }
