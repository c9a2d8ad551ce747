/*
 * Wraps a stream that cannot seek so that readers still see a Length. Reads pass straight to the
 * inner stream, and Position counts the bytes returned so far.
 */
namespace Oblatix.CyveTor.Shared.Http;

/// <summary>
/// A forward-only read stream whose length is known beforehand (e.g. from a Content-Length header).
/// </summary>
public class KnownLengthReadStream(Stream inner, long length) : Stream
{
    private long _position;

    public override bool CanRead => true;

    public override bool CanSeek => false;

    public override bool CanWrite => false;

    /// <summary>
    /// Reported as given; nothing checks it against the bytes the inner stream actually yields.
    /// </summary>
    public override long Length => length;

    public override long Position
    {
        get => _position;
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Every read path ends in Advance, so Position grows by exactly the count the inner stream
    /// returned; a read of 0 at the end leaves it unchanged.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => Advance(inner.Read(buffer, offset, count));

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
        Advance(await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Forwards to the Memory overload so the bytes are counted once, not twice.
    /// </summary>
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    private int Advance(int read)
    {
        _position += read;
        return read;
    }
}
