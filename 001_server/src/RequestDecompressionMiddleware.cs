using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.Hosting;

public class RequestDecompressionMiddleware(RequestDelegate next)
{
    private readonly RequestDelegate _next = next;

    public async Task Invoke(HttpContext context)
    {
        var contentEncoding = (string)context.Request.Headers[HeaderNames.ContentEncoding];
        var decompressionStream = contentEncoding.EqualsIgnoringCase("deflate") ?
            (Stream)new DeflateStream(context.Request.Body, CompressionMode.Decompress) :
            contentEncoding.EqualsIgnoringCase("gzip") ?
                new GZipStream(context.Request.Body, CompressionMode.Decompress) :
                null;
        if (decompressionStream != null)
        {
            context.Request.Body = new SizeLimitedStream(decompressionStream, context.Features.Get<IHttpMaxRequestBodySizeFeature>()?.MaxRequestBodySize);
            context.Request.Headers.Remove(HeaderNames.ContentLength);
        }
        await _next(context);
    }

    /// <summary>
    /// The decompressed body, read up to the request body size limit that holds for a body sent as it is.
    /// </summary>
    private sealed class SizeLimitedStream(Stream inner, long? limit) : Stream
    {
        private long _read;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => _read;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) => Count(inner.Read(buffer, offset, count));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            Count(await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false));

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        private int Count(int read)
        {
            _read += read;
            if (_read > limit)
            {
                throw new BadHttpRequestException("The decompressed request body is too large.", StatusCodes.Status413PayloadTooLarge);
            }

            return read;
        }
    }
}
