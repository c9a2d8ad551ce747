/*
 * Serializes writes from all threads under one lock and appends timestamped lines, plus the
 * exception text when one is given.
 */
namespace Oblatix.CyveTor.Shared.Logging;

/// <summary>
/// Appends log lines to one file; shared by every logger of the process.
/// </summary>
public sealed class FileLoggerWriter : IDisposable
{
    private readonly object _syncRoot = new();
    private StreamWriter? _writer;

    public FileLoggerWriter(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Other handles may read, write or delete the file while it is open. AutoFlush pushes each
        // line to the file right away.
        _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
        {
            AutoFlush = true
        };
    }

    public void Write(string level, string category, string message, Exception? exception)
    {
        lock (_syncRoot)
        {
            _writer?.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {category}: {message}");
            if (exception != null)
            {
                _writer?.WriteLine(exception);
            }
        }
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            _writer?.Dispose();
            // Later writes find no writer and are dropped.
            _writer = null;
        }
    }
}
