/*
 * Inflates request bodies sent with a deflate or gzip Content-Encoding before later middleware
 * reads them, and caps the inflated size at the server's request body size limit. Requests with
 * any other encoding pass through unchanged.
 */
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Net.Http.Headers;
using Shared.ScreenshotStorage.AzureBlob.Blob;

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
            // The limit comes from the request's max body size feature and may be null, in which
            // case no cap applies, because comparing against a null limit is always false.
            // Example: with a 30,000,000 byte limit, a 1 MB gzip body that inflates to 40 MB fails
            // with 413 once the count passes 30,000,000.
            context.Request.Body = new SizeLimitedStream(decompressionStream, context.Features.Get<IHttpMaxRequestBodySizeFeature>()?.MaxRequestBodySize);
            // The old length described the compressed bytes, so it no longer matches the body that
            // readers will see.
            context.Request.Headers.Remove(HeaderNames.ContentLength);
        }
        await _next(context);
    }

    /// <summary>
    /// The decompressed body, read up to the request body size limit that holds for a body sent as it is.
    /// </summary>
    private sealed class SizeLimitedStream(Stream inner, long? limit) : ReadOnlyCountingStream(inner)
    {
        public override int Read(byte[] buffer, int offset, int count) => Check(base.Read(buffer, offset, count));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            Check(await base.ReadAsync(buffer, cancellationToken).ConfigureAwait(false));

        /// <summary>
        /// The check runs after each read. The read that pushes the count past the limit throws
        /// instead of returning its data.
        /// </summary>
        private int Check(int read) => BytesRead > limit
            ? throw new BadHttpRequestException("The decompressed request body is too large.", StatusCodes.Status413PayloadTooLarge)
            : read;
    }
}
