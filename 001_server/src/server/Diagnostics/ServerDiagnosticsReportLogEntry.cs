/*
 * Wraps a finished server diagnostics report in a one-property record.
 */
namespace Oblatix.CyveTor.Server.Diagnostics;

public record ServerDiagnosticsReportLogEntry(
	ServerDiagnosticsReport Report
);
