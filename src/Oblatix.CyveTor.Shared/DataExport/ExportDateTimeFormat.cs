namespace Oblatix.CyveTor.Shared.DataExport;

/// <summary>
/// How exports write dates and times: ISO 8601, the date format of the display settings, or Unix seconds.
/// </summary>
public enum ExportDateTimeFormat
{
    IsoFormat,
    SystemFromSettings,
    UnixTimestamp
}
