using System.Text;
using Oblatix.CyveTor.Shared.DataExport.Formatting;

namespace Oblatix.CyveTor.Shared.DataExport.File;

/// <summary>
/// Writes CSV in UTF-8 with a byte order mark (so that spreadsheets read it as UTF-8), values separated by the
/// delimiter of the settings and quoted where they hold the delimiter, a quote or a line break.
/// </summary>
internal sealed class CsvFileDataExporter(Stream stream, ExportDataSettings settings, bool ownsStream) : FileDataExporter
{
    private readonly StreamWriter _writer = new(stream, new UTF8Encoding(true), leaveOpen: !ownsStream);

    public override Task WriteLineAsync(object?[] line, CancellationToken cancellationToken) =>
        _writer.WriteLineAsync(string.Join(settings.CsvDelimiter, line.Select(value => Quote(ExportValueFormatter.Format(value, settings)))).AsMemory(), cancellationToken);

    public override Task CloseAsync(CancellationToken cancellationToken) => _writer.FlushAsync(cancellationToken);

    public override void Dispose() => _writer.Dispose();

    private string Quote(string value) =>
        value.Contains(settings.CsvDelimiter) || value.IndexOfAny(['"', '\r', '\n']) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
}
