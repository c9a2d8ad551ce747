using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Shared.Reporting.Diagnostics;

/// <summary>
/// Tells how far the activity report has read the timelines: reports are made from each timeline's change log index,
/// which is brought up to date here unless it is being rebuilt; a timeline is read to the percentage of its changes
/// that its index holds.
/// </summary>
public class ReportingDiagnostics(ITimelineService timelineService, IRealTimeChangeLogIndexProvider indexProvider, IUserDatabase userDatabase,
    TimelineEnvironmentDatabase environmentDatabase)
{
    public const string ActivityReportName = "ActivityReport";

    public async Task<ReportProgress[]> GetReportProgressAsync(CancellationToken cancellationToken)
    {
        var users = (await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(u => u.UserId);
        var devices = (await environmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(e => e.Environment.EnvironmentId != null)
            .DistinctBy(e => e.Environment.EnvironmentId)
            .ToDictionary(e => e.Environment.EnvironmentId!, e => e.DeviceDisplayName);
        var timelines = new List<TimelineReportProgress>();
        foreach (var timeline in (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(t => t.PublicChangeLog != null))
        {
            var reportTimeline = new ReportTimeline(timeline.TimelineKey, timeline.PublishKey,
                new ReportTimelineOwner(timeline.OwnerId, users.GetValueOrDefault(timeline.OwnerId)?.DisplayName ?? string.Empty),
                timeline.EnvironmentId, devices.GetValueOrDefault(timeline.EnvironmentId) ?? string.Empty, timeline.Schema.Type.Name);
            timelines.Add(await GetProgressAsync(timeline, reportTimeline, cancellationToken).ConfigureAwait(false));
        }

        return
        [
            new ReportProgress(ActivityReportName, timelines.Count == 0 ? 100 : (int)timelines.Average(t => t.ProgressPercentage),
                timelines.All(t => t.ProgressPercentage == 100), timelines.Select(t => t.Exception).FirstOrDefault(e => e != null), timelines.ToArray())
        ];
    }

    private async Task<TimelineReportProgress> GetProgressAsync(Timeline timeline, ReportTimeline reportTimeline, CancellationToken cancellationToken)
    {
        try
        {
            var index = indexProvider.GetRebuildingIndex(timeline) ?? await indexProvider.GetIndexAsync(timeline, cancellationToken).ConfigureAwait(false);
            var changeLog = timeline.PublicChangeLog!;
            // an index without the change number has read changes stored after the timeline was read
            var indexed = changeLog.GetChangeNumber(index.LastChangeId) ?? changeLog.ChangeCount;
            return new TimelineReportProgress(reportTimeline, changeLog.ChangeCount == 0 ? 100 : (int)Math.Min(100, indexed * 100 / changeLog.ChangeCount), null);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new TimelineReportProgress(reportTimeline, 0, e);
        }
    }
}
