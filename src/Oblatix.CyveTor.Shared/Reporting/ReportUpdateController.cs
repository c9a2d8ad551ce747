using Oblatix.CyveTor.Shared.Reporting.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

namespace Oblatix.CyveTor.Shared.Reporting;

/// <summary>
/// Resets the activity report (null: every report) of all timelines, or of the timeline with the publish key: reports
/// are made from the timelines' change log indexes, which are dropped and rebuilt from the first change in the
/// background (the report progress shows how far).
/// </summary>
public class ReportUpdateController(ITimelineService timelineService, IRealTimeChangeLogIndexProvider indexProvider)
{
    public Task DeleteAllReportsAsync(string? reportName, CancellationToken cancellationToken) =>
        ResetAsync(reportName, _ => true, cancellationToken);

    public Task DeleteReportAsync(string? reportName, string timelinePublishKey, CancellationToken cancellationToken) =>
        ResetAsync(reportName, t => t.PublishKey == timelinePublishKey, cancellationToken);

    private async Task ResetAsync(string? reportName, Func<Timeline, bool> isIncluded, CancellationToken cancellationToken)
    {
        if (reportName != null && reportName != ReportingDiagnostics.ActivityReportName)
        {
            throw new NotFoundException($"There is no report '{reportName}'.");
        }

        foreach (var timeline in (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                     .Where(t => t.PublicChangeLog != null && isIncluded(t)))
        {
            indexProvider.Rebuild(timeline);
        }
    }
}
