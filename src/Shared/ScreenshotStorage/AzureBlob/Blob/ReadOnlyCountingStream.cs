/*
 * Wraps a stream for forward-only reading and counts the bytes that pass through; writing and
 * seeking throw NotSupportedException.
 */
namespace Shared.ScreenshotStorage.AzureBlob.Blob;

/// <summary>
/// Reads a stream forward and counts the bytes read; the inner stream stays open.
/// </summary>
public class ReadOnlyCountingStream(Stream inner) : Stream
{
    /// <summary>
    /// Total of the counts that the inner reads returned; also reported as Position.
    /// </summary>
    public long BytesRead { get; private set; }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    /// <summary>
    /// Passed on to the inner stream, which may not support Length.
    /// </summary>
    public override long Length => inner.Length;

    public override long Position
    {
        get => BytesRead;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => Count(inner.Read(buffer, offset, count));

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
        Count(await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Goes through the Memory overload, so each byte is counted once.
    /// </summary>
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    /// <summary>
    /// A read of 0 at the end of the stream leaves the count unchanged.
    /// </summary>
    private int Count(int read)
    {
        BytesRead += read;
        return read;
    }
}
