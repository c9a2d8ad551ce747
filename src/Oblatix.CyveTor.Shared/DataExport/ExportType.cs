namespace Oblatix.CyveTor.Shared.DataExport;

/// <summary>
/// The file format of an export.
/// </summary>
public enum ExportType
{
    Csv,
    Xlsx
}
