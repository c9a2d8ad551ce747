using Oblatix.CyveTor.Shared.DataExport.Formatting;

namespace Oblatix.CyveTor.Shared.DataExport.PlainText;

/// <summary>
/// Writes a table as tab-separated text for the clipboard, values formatted by the export settings; tabs and line
/// breaks inside values become spaces.
/// </summary>
public static class TsvPlainTextDataExporter
{
    public static string Format(IEnumerable<object?[]> table, ExportDataSettings settings) =>
        string.Join("\r\n", table.Select(line => string.Join("\t", line.Select(value => Clean(ExportValueFormatter.Format(value, settings))))));

    private static string Clean(string value) => value.Replace("\r\n", " ").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
}
