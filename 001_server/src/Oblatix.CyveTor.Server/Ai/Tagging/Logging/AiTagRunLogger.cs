/*
 * Records AI tagging runs, and the draft tags applied later, when the global run log setting is
 * on. Start returns a run log or null, and EndAsync then writes that run's run and input
 * documents. LogOutcomeAsync stores the applied drafts per user day and links each day to its
 * latest successful run. Days outside the 90-day window are skipped, and write failures are logged
 * instead of thrown.
 */
using Oblatix.CyveTor.Server.Ai.Tagging.Logging.Documents;
using Oblatix.CyveTor.Shared.Ai.Tagging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Logging;

public class AiTagRunLogger(AiTagRunLogDatabase database, GlobalAppSettings globalAppSettings, TimeProvider timeProvider, ILogger<AiTagRunLogger> logger)
{
    private const int RetentionDays = 90;
    
    private readonly AiTagRunLogDatabase _database = database;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
    private readonly TimeProvider _timeProvider = timeProvider;
    private readonly ILogger<AiTagRunLogger> _logger = logger;

    /// <summary>
    /// A missing setting reads as null and so counts as disabled, because only an explicit true
    /// enables logging.
    /// </summary>
    private bool IsEnabled => _globalAppSettings.GetSnapshotForGlobalScope().Get<bool?>("ai.tagging.runLog.enabled") is true;

    /// <summary>
    /// Counts back from the current UTC date: with today as day D, day D-90 is still kept and day
    /// D-91 is not.
    /// </summary>
    public static DateOnly GetFirstKeptDay(TimeProvider timeProvider)
    {
        return DateOnly.FromDateTime(timeProvider.GetUtcNow().UtcDateTime).AddDays(-RetentionDays);
    }

    // Returns null when this day's run should not be logged at all — logging disabled, or the day already left the retention window.
    public AiTagRunLog? Start(int userId, DateOnly day)
    {
        if (!IsEnabled || day < GetFirstKeptDay(_timeProvider))
        {
            return null;
        }

        var settings = _globalAppSettings.GetSnapshot().GetAiTaggingSettings().Review;
        return new AiTagRunLog(userId, day, settings, _timeProvider);
    }

    public async Task EndAsync(AiTagRunLog runLog, Exception? exception, bool canceled)
    {
        // A null run log, which Start returns when nothing should be logged, makes this call do
        // nothing.
        if (runLog == null)
        {
            return;
        }

        try
        {
            // CancellationToken.None lets the log be written even for a canceled run. The run
            // document is written before the input document, so a failure between the two leaves a
            // run without its input.
            await _database
                .CreateAsync(runLog.CreateRunDocument(exception, canceled), CancellationToken.None)
                .ConfigureAwait(false);

            await _database
                .CreateAsync(runLog.CreateInputDocument(), CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "[ai-tag] writing the run log failed for user {UserId}", runLog.UserId);
        }
    }

    public async Task LogOutcomeAsync(int userId, AiTagOutcomeOrigin origin, IReadOnlyCollection<ActivityReportActivity> drafts)
    {
        if (drafts.Count == 0 || !IsEnabled)
        {
            return;
        }

        try
        {
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            var firstKeptDay = GetFirstKeptDay(_timeProvider);

            // Groups drafts by the day their start time falls on after the configured day start
            // shift, then drops any day before the retention window.
            foreach (var day in drafts
                .GroupBy(a => a.StartTime.AsStartDateOnly((TimeSpan)dayStartShift))
                .Where(g => g.Key >= firstKeptDay))
            {
                var existing = await _database
                    .GetByDayAsync<AiTagRunDocument>(userId, day.Key, CancellationToken.None)
                    .ConfigureAwait(false);
                
                // A new GUID in "N" format gives each outcome a distinct id, even when the same
                // day is logged more than once.
                var outcome = new AiTagOutcomeDocument(
                    OutcomeId: Guid.NewGuid().ToString("N"),
                    UserId: userId,
                    Day: day.Key,
                    RunId: existing
                        .Where(r => r.Status == AiTagRunStatus.Succeeded)
                        .MaxBy(r => r.StartedUtcTime)
                        ?.RunId,
                    Origin: origin,
                    CreatedUtcTime: _timeProvider.GetUtcNow().UtcDateTime,
                    Drafts: day
                        .Select(a => new AiTagOutcomeDraft(a.ActivityId, a.StartTime, a.EndTime, a.GroupList.Key))
                        .ToArray());

                await _database
                    .CreateAsync(outcome, CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            // If one day fails, the days after it in the loop are not written.
            _logger.LogError(e, "[ai-tag] writing the draft outcome failed for user {UserId}", userId);
        }
    }
}
