namespace Oblatix.CyveTor.Shared.DataExport.File;

/// <summary>
/// Writes the lines of a table, one array of values each, into an export file. Closing completes the file; a stream
/// given by the caller stays open.
/// </summary>
public abstract class FileDataExporter : IDisposable
{
    public abstract Task WriteLineAsync(object?[] line, CancellationToken cancellationToken);

    public abstract Task CloseAsync(CancellationToken cancellationToken);

    public abstract void Dispose();

    public async Task WriteAllLinesAsync(IEnumerable<object?[]> lines, bool close, CancellationToken cancellationToken)
    {
        foreach (var line in lines)
        {
            await WriteLineAsync(line, cancellationToken).ConfigureAwait(false);
        }

        if (close)
        {
            await CloseAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public Task WriteAllLinesAndCloseAsync(IEnumerable<object?[]> lines, CancellationToken cancellationToken) =>
        WriteAllLinesAsync(lines, true, cancellationToken);
}
