/*
 * Gathers a snapshot of the server for diagnostics. It reads the stored timeline environments, the
 * live timelines and the report progress, then maps each item to a flat report record beside facts
 * about the machine and runtime.
 */
using System.Runtime.InteropServices;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.Reporting.Diagnostics;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Diagnostics;

/// <summary>
/// Makes a diagnostics report of the server: the system, the timeline environments, the timelines and the progress of
/// the reports. The server keeps no history of its timelines (what happened to them is only logged), so the report
/// has no history entries.
/// </summary>
public class DiagnosticsReportGenerator(
    ITimelineService timelineService,
    TimelineEnvironmentDatabase timelineEnvironmentDatabase,
    ReportingDiagnostics reportingDiagnostics,
    TimeProvider timeProvider)
{
    /// <summary>
    /// Each environment, timeline and report gives one row. An environment with no id gets an empty
    /// one, and a report's error message is null where ExceptionInfo.Create gives none.
    /// </summary>
    public async Task<DiagnosticsReport> CreateReportAsync(CancellationToken cancellationToken)
    {
        // The three reads run one after another, so they are not taken at one instant and can
        // disagree slightly if timelines change in between.
        var environments = await timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var timelines = await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        var reports = await reportingDiagnostics.GetReportProgressAsync(cancellationToken).ConfigureAwait(false);

        // Application name and version come from SystemInfo when it is set, else from the main
        // assembly, else an empty string. The time zone and current time come from the injected
        // TimeProvider, not the system clock.
        return new DiagnosticsReport(
            new DiagnosticsReportSystem(
                SystemInfo.Current?.ApplicationName ?? MainAssembly.Current.GetName().Name ?? string.Empty,
                SystemInfo.Current?.ApplicationVersionString ?? MainAssembly.Current.GetName().Version?.ToString() ?? string.Empty,
                RuntimeInformation.OSDescription,
                RuntimeInformation.FrameworkDescription,
                System.Environment.MachineName,
                System.Environment.ProcessorCount,
                timeProvider.LocalTimeZone.Id,
                timeProvider.GetUtcNow().UtcDateTime),
            environments
                .Select(e => new DiagnosticsReportTimelineEnvironment(e.Environment.EnvironmentId ?? string.Empty, e.OwnerId, e.DeviceDisplayName, e.Environment))
                .ToArray(),
            timelines
                .Select(t => new DiagnosticsReportTimeline(
                    t.TimelineKey,
                    t.PublishKey,
                    t.OwnerId,
                    t.EnvironmentId,
                    t.Schema.Type.Name,
                    t.IsPrivate,
                    t.PublicChangeLog?.ChangeCount,
                    t.ConnectionState.ToString(),
                    t.LastUpdate.UpdatedUtcTime))
                .ToArray(),
            [],
            reports
                .Select(r => new DiagnosticsReportReport(r.ReportName, r.ProgressPercentage, r.UpToDate, ExceptionInfo.Create(r.Exception)?.Message))
                .ToArray());
    }
}
