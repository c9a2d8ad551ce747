/*
 * Deletes email report settings that belong to removed teams or users, and drops stored report
 * states that no longer match any kept report. Each public entry point supplies a per-report rule
 * to one shared private routine. That routine keeps, rewrites or drops each current report. It
 * writes reports and states back only when a report was dropped or its recipient count changed.
 */
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TimeProviders;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Settings;

public static class EmailReportGlobalAppSettingsExtensions
{
  public static void CollectTeamEmailReportGarbage(
    this IGlobalAppSettingsUpdater updater, 
    IReadOnlySet<int> teamIdsToKeep, 
    ILogger logger,
    TimeProvider timeProvider)
  {
    updater.CollectEmailReportGarbage(report =>
    {
      // Reports without a team id are always kept; a team report is dropped only when its team is
      // not in the set.
      if (report.TeamId is not null && !teamIdsToKeep.Contains(report.TeamId.Value))
      {
        return null;
      }

      return report;
    }, logger);
  }

  public static void CollectUserEmailReportGarbage(this IGlobalAppSettingsUpdater updater, int deleteForUserId, ILogger logger, TimeProvider timeProvider)
  {
    updater.CollectEmailReportGarbage(report =>
    {
      // The user's own reports are dropped, and every other report is kept with that user removed
      // from RecipientIds; a null list stays null.
      if (report.UserId == deleteForUserId)
      {
        return null;
      }

      return report with
      {
        RecipientIds = report.RecipientIds?.Where(id => id != deleteForUserId).ToArray()
      };
    }, logger);
  }

  /// <summary>
  /// The rule returns null to drop a report, or the report or a changed copy to keep it.
  /// </summary>
  private static void CollectEmailReportGarbage(
    this IGlobalAppSettingsUpdater updater, 
    Func<EmailReportSettings, EmailReportSettings?> reportToKeep, 
    ILogger logger)
  {
    // The iterator sets this flag, so it is meaningful only after the iterator has been fully
    // enumerated.
    var anythingDeleted = false;

    IEnumerable<EmailReportSettings> reportsToKeep()
    {
      foreach (var r in updater.GetEmailReportingReports())
      {
        var reportToKeepBasedOnIdType = reportToKeep(r);
        if (reportToKeepBasedOnIdType is not null)
        {
          // Changes are detected by count alone; for example, recipients [3, 5] filtered for user
          // 5 become [3], and 2 versus 1 marks a change.
          if (r.RecipientIds?.Count() != reportToKeepBasedOnIdType.RecipientIds?.Count())
          {
            anythingDeleted = true;
          }

          yield return reportToKeepBasedOnIdType;
          continue;
        }

        anythingDeleted = true;
        logger.LogInformation("Deleting email report '{EmailReport}' because it is not associated with any team or user", r);
      }
    }

    // ToArray runs the iterator to completion before the flag is checked.
    var reportsToKeepArray = reportsToKeep().ToArray();
    if (!anythingDeleted)
    {
      return;
    }

    // Only states whose key matches a key of a kept report survive.
    var stateKeysToKeep = reportsToKeepArray.SelectMany(r => r.GetStateKeys()).ToHashSet();

    var statesToKeep = updater.GetEmailReportingStateReports(updater.GetTimeZoneInfoOrLocal())
      .Where(s => stateKeysToKeep.Contains(s.GetStateKey())).ToArray();

    updater.SetEmailReportingReports(reportsToKeepArray.ToArray());
    updater.SetEmailReportingStateReports(statesToKeep, updater.GetTimeZoneInfoOrLocal());
  }
}
