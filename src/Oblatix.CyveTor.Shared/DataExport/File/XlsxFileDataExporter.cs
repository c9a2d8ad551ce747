/*
 * Builds a one-sheet xlsx package as a zip archive. The constructor writes the fixed package,
 * workbook, relationship and style parts, then opens the sheet part and leaves its worksheet and
 * sheetData elements open. Each WriteLineAsync call appends one row, and each value becomes a
 * number cell, a boolean cell, a styled number cell or an inline text cell. CloseAsync ends the
 * open elements, flushes, and disposes the XML writer, the sheet entry stream and the archive,
 * which completes the zip, so every row must be written before it.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using Oblatix.CyveTor.Shared.DataExport.Formatting;

namespace Oblatix.CyveTor.Shared.DataExport.File;

/// <summary>
/// Writes an Excel workbook (Office Open XML) with one sheet, a row for each line. Numbers are number cells; where
/// values are formatted, everything else is text written by the export settings, else dates, times and durations are
/// number cells with a date or time format, and booleans are boolean cells.
/// </summary>
internal sealed class XlsxFileDataExporter : FileDataExporter
{
    private const string MainNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    /// <summary>
    /// These are indexes into the cellXfs list in styles.xml below, where index 0 is the unstyled
    /// default, so they must stay in the same order as those xf entries.
    /// </summary>
    private const string DateStyle = "1", DateTimeStyle = "2", DurationStyle = "3", TimeStyle = "4";

    private readonly ExportDataSettings _settings;
    /// <summary>
    /// When true, every value except null and numbers becomes text through ExportValueFormatter,
    /// including booleans and dates.
    /// </summary>
    private readonly bool _formatValues;
    private readonly ZipArchive _archive;
    private readonly Stream _sheetStream;
    private readonly XmlWriter _sheet;
    /// <summary>
    /// Set by CloseAsync so that a second call writes no end tags again.
    /// </summary>
    private bool _closed;

    public XlsxFileDataExporter(Stream stream, ExportDataSettings settings, bool formatValues, bool ownsStream)
    {
        _settings = settings;
        _formatValues = formatValues;
        // leaveOpen is the inverse of ownsStream, so disposing the archive closes the given stream
        // only when this exporter owns it.
        _archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: !ownsStream);
        // WritePart closes each entry before the next is created, because in Create mode the
        // archive writes its entries one after another.
        WritePart("[Content_Types].xml", """<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/><Override PartName="/xl/worksheets/sheet1.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/><Override PartName="/xl/styles.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml"/></Types>""");
        WritePart("_rels/.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="xl/workbook.xml"/></Relationships>""");
        WritePart("xl/workbook.xml", """<workbook xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"><sheets><sheet name="Export" sheetId="1" r:id="rId1"/></sheets></workbook>""");
        WritePart("xl/_rels/workbook.xml.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet" Target="worksheets/sheet1.xml"/><Relationship Id="rId2" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles" Target="styles.xml"/></Relationships>""");
        // The five cellXfs entries fix the style constants above, and each count attribute must
        // equal the number of children that follow it.
        WritePart("xl/styles.xml", """<styleSheet xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main"><numFmts count="1"><numFmt numFmtId="164" formatCode="yyyy\-mm\-dd\ hh:mm:ss"/></numFmts><fonts count="1"><font><sz val="11"/><name val="Calibri"/></font></fonts><fills count="2"><fill><patternFill patternType="none"/></fill><fill><patternFill patternType="gray125"/></fill></fills><borders count="1"><border><left/><right/><top/><bottom/><diagonal/></border></borders><cellStyleXfs count="1"><xf numFmtId="0" fontId="0" fillId="0" borderId="0"/></cellStyleXfs><cellXfs count="5"><xf numFmtId="0" fontId="0" fillId="0" borderId="0" xfId="0"/><xf numFmtId="14" fontId="0" fillId="0" borderId="0" xfId="0" applyNumberFormat="1"/><xf numFmtId="164" fontId="0" fillId="0" borderId="0" xfId="0" applyNumberFormat="1"/><xf numFmtId="46" fontId="0" fillId="0" borderId="0" xfId="0" applyNumberFormat="1"/><xf numFmtId="21" fontId="0" fillId="0" borderId="0" xfId="0" applyNumberFormat="1"/></cellXfs><cellStyles count="1"><cellStyle name="Normal" xfId="0" builtinId="0"/></cellStyles></styleSheet>""");

        // This entry stays open until CloseAsync, so no other part can be added after this point.
        _sheetStream = _archive.CreateEntry("xl/worksheets/sheet1.xml").Open();
        // Async must be set, or the writer's Async methods throw, and UTF8Encoding(false) writes
        // no byte-order mark.
        _sheet = XmlWriter.Create(_sheetStream, new XmlWriterSettings { Async = true, Encoding = new UTF8Encoding(false) });
        _sheet.WriteStartDocument();
        _sheet.WriteStartElement("worksheet", MainNamespace);
        // Each row goes inside sheetData, and WriteEndDocumentAsync in CloseAsync closes both of
        // these elements.
        _sheet.WriteStartElement("sheetData", MainNamespace);
    }

    /// <summary>
    /// Rows and cells carry no reference attributes, so cells fill columns from A in the order of
    /// the array, and an empty array gives an empty row.
    /// </summary>
    public override async Task WriteLineAsync(object?[] line, CancellationToken cancellationToken)
    {
        await _sheet.WriteStartElementAsync(null, "row", MainNamespace).ConfigureAwait(false);
        foreach (var value in line)
        {
            await WriteCellAsync(value).ConfigureAwait(false);
        }

        await _sheet.WriteEndElementAsync().ConfigureAwait(false);
    }

    public override async Task CloseAsync(CancellationToken cancellationToken)
    {
        if (_closed)
        {
            return;
        }

        _closed = true;
        // WriteEndDocumentAsync closes every element still open, here sheetData and worksheet.
        await _sheet.WriteEndDocumentAsync().ConfigureAwait(false);
        // Buffered XML must reach the entry stream before that stream is disposed.
        await _sheet.FlushAsync().ConfigureAwait(false);
        // Dispose releases the writer, then the entry stream, then the archive, which writes the
        // zip's central directory last.
        Dispose();
    }

    public override void Dispose()
    {
        _sheet.Dispose();
        _sheetStream.Dispose();
        _archive.Dispose();
    }

    /// <summary>
    /// Arm order matters: null and numeric types match before the _formatValues guard, so numbers
    /// stay number cells even when values are formatted. Null gives a cell with no value element. A
    /// DateTimeOffset is written by its UTC time, so its offset is dropped. A TimeSpan of 36 hours
    /// gives TotalDays 1.5 and is written as "1.5" with the duration style.
    /// </summary>
    private Task WriteCellAsync(object? value) => value switch
    {
        null => WriteCellAsync(null, null, null),
        byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal =>
            WriteCellAsync(null, null, ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture)),
        _ when _formatValues => WriteTextCellAsync(ExportValueFormatter.Format(value, _settings)),
        bool flag => WriteCellAsync("b", null, flag ? "1" : "0"),
        DateTime dateTime => WriteNumberCellAsync(DateTimeStyle, dateTime.ToOADate()),
        DateTimeOffset dateTimeOffset => WriteNumberCellAsync(DateTimeStyle, dateTimeOffset.UtcDateTime.ToOADate()),
        DateOnly date => WriteNumberCellAsync(DateStyle, date.ToDateTime(TimeOnly.MinValue).ToOADate()),
        TimeOnly time => WriteNumberCellAsync(TimeStyle, time.ToTimeSpan().TotalDays),
        TimeSpan duration => WriteNumberCellAsync(DurationStyle, duration.TotalDays),
        _ => WriteTextCellAsync(ExportValueFormatter.Format(value, _settings))
    };

    /// <summary>
    /// The "R" format keeps the double's full precision, and the invariant culture gives a dot
    /// decimal separator.
    /// </summary>
    private Task WriteNumberCellAsync(string style, double value) => WriteCellAsync(null, style, value.ToString("R", CultureInfo.InvariantCulture));

    /// <summary>
    /// Inline strings need no shared-strings part, and xml:space="preserve" keeps leading and
    /// trailing spaces.
    /// </summary>
    private async Task WriteTextCellAsync(string text)
    {
        await _sheet.WriteStartElementAsync(null, "c", MainNamespace).ConfigureAwait(false);
        await _sheet.WriteAttributeStringAsync(null, "t", null, "inlineStr").ConfigureAwait(false);
        await _sheet.WriteStartElementAsync(null, "is", MainNamespace).ConfigureAwait(false);
        await _sheet.WriteStartElementAsync(null, "t", MainNamespace).ConfigureAwait(false);
        await _sheet.WriteAttributeStringAsync("xml", "space", null, "preserve").ConfigureAwait(false);
        await _sheet.WriteStringAsync(RemoveInvalidXmlChars(text)).ConfigureAwait(false);
        await _sheet.WriteEndElementAsync().ConfigureAwait(false);
        await _sheet.WriteEndElementAsync().ConfigureAwait(false);
        await _sheet.WriteEndElementAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The writer refuses characters that XML 1.0 forbids, such as U+0001, so those are dropped
    /// here. A high surrogate followed by its low surrogate is copied as a pair, and i skips the
    /// low one. A lone surrogate is dropped.
    /// </summary>
    private static string RemoveInvalidXmlChars(string text)
    {
        var builder = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (XmlConvert.IsXmlChar(text[i]))
            {
                builder.Append(text[i]);
            }
            else if (i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], text[i]))
            {
                builder.Append(text, i, 2);
                i++;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Type "b" marks a boolean and s takes a style index. A null value writes an empty cell, which
    /// keeps the column position.
    /// </summary>
    private async Task WriteCellAsync(string? type, string? style, string? value)
    {
        await _sheet.WriteStartElementAsync(null, "c", MainNamespace).ConfigureAwait(false);
        if (type != null)
        {
            await _sheet.WriteAttributeStringAsync(null, "t", null, type).ConfigureAwait(false);
        }

        if (style != null)
        {
            await _sheet.WriteAttributeStringAsync(null, "s", null, style).ConfigureAwait(false);
        }

        if (value != null)
        {
            await _sheet.WriteElementStringAsync(null, "v", MainNamespace, value).ConfigureAwait(false);
        }

        await _sheet.WriteEndElementAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// StreamWriter defaults to UTF-8 without a byte-order mark, which matches the declaration.
    /// Disposing it closes the entry before the next is created.
    /// </summary>
    private void WritePart(string name, string xml)
    {
        using var writer = new StreamWriter(_archive.CreateEntry(name).Open());
        writer.Write("""<?xml version="1.0" encoding="UTF-8" standalone="yes"?>""" + xml);
    }
}
