using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.Hosting;

public class RequestDecompressionMiddleware(RequestDelegate next)
{
    private readonly RequestDelegate _next = next;

    public async Task Invoke(HttpContext context)
    {
        var contentEncoding = (string)context.Request.Headers[HeaderNames.ContentEncoding];
        // Only a header of exactly deflate or gzip, ignoring case, is decoded. Any other or
        // combined encoding leaves the body untouched.
        var decompressionStream = contentEncoding.EqualsIgnoringCase("deflate") ?
            (Stream)new DeflateStream(context.Request.Body, CompressionMode.Decompress) :
            contentEncoding.EqualsIgnoringCase("gzip") ?
                new GZipStream(context.Request.Body, CompressionMode.Decompress) :
                null;
        if (decompressionStream != null)
        {
            context.Request.Body = decompressionStream;
            // The declared length counts compressed bytes, so it is dropped once the body becomes
            // the decompressing stream.
            context.Request.Headers.Remove(HeaderNames.ContentLength);
        }
        await _next(context);
    }
}
