using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Shared.Http;

public static class HttpRequestBodyExtensions
{
    /// <summary>
    /// The request body as a stream that tells its length (as storage uploads need): the body itself where it can seek
    /// or where the request has no Content-Length, else the body with the Content-Length as its length.
    /// </summary>
    public static Stream TryGetSeekableBodyStreamWithLength(this HttpRequest request) =>
        request.Body.CanSeek || request.ContentLength is not { } length ? request.Body : new KnownLengthReadStream(request.Body, length);
}
