namespace Oblatix.CyveTor.Shared.Diagnostics;

/// <summary>
/// The application and the machine it runs on, when the report was made.
/// </summary>
public record DiagnosticsReportSystem(
    string ApplicationName,
    string ApplicationVersion,
    string OperatingSystem,
    string Runtime,
    string MachineName,
    int ProcessorCount,
    string TimeZone,
    DateTime CreatedUtcTime);
