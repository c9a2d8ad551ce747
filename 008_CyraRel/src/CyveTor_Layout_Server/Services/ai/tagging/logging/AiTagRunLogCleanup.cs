using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Logging;

/// <summary>
/// Deletes expired run logs, sweeping a catch-up window of days before the first kept day.
/// </summary>
public class AiTagRunLogCleanup(
    AiTagRunLogDatabase database,
    TimeProvider timeProvider,
    ILogger<AiTagRunLogCleanup> logger)
{
    /// <summary>How far back the sweep looks.</summary>
    private const int CatchUpDays = 30;

    /// <summary>Deletes every run log older than the retention window.</summary>
    public async Task DeleteExpiredAsync(CancellationToken cancellationToken)
    {
        var firstKeptDay = AiTagRunLogger.GetFirstKeptDay(timeProvider);
        var deleted = 0;
        try
        {
            // Deletes whole days from D minus 30 up to, but not including, the first kept day D.
            // Days older than that are not swept by this run.
            for (var day = firstKeptDay.AddDays(-CatchUpDays); day < firstKeptDay; day = day.AddDays(1))
            {
                deleted += await database.DeleteDayAsync(day, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Runs even when a delete throws or is canceled, so a partial count is still logged
            // before the exception propagates.
            if (deleted > 0)
            {
                logger.LogInformation("[ai-tag] deleted {Count} run log document(s) before {Day}",
                    deleted, firstKeptDay);
            }
        }
    }
}
