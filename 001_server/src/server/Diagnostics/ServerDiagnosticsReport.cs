/*
 * Records for the server's diagnostics report: the sections copied from the shared report, plus a
 * user list that is null when users could not be read.
 */
using Oblatix.CyveTor.Shared.Diagnostics;

namespace Oblatix.CyveTor.Server.Diagnostics;

public record ServerDiagnosticsReport(
	DiagnosticsReportSystem System,
	ServerDiagnosticsReportUser[]? Users,
	DiagnosticsReportTimelineEnvironment[] TimelineEnvironments,
	DiagnosticsReportTimeline[] Timelines,
	DiagnosticsReportTimelineHistoryEntry[] TimelineHistoryEntries,
	DiagnosticsReportReport[] Reports
);

public record ServerDiagnosticsReportAuthMethod(
	string MethodType,
	string? Username,
	string? AccountStatus,
	string? AccountStatusReason
);
