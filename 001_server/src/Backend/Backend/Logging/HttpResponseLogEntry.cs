/*
 * Immutable snapshot of an outgoing HTTP response for logging, linked to its request by RequestId,
 * with status code and header strings.
 */
namespace Oblatix.CyveTor.Server.Logging;

public class HttpResponseLogEntry
{
    public long RequestId { get; }
    public int StatusCode { get; }
    public IReadOnlyList<string> Headers { get; }

    public HttpResponseLogEntry(long requestId, int statusCode, IReadOnlyList<string> headers)
    {
        RequestId = requestId;
        StatusCode = statusCode;
        Headers = headers;
    }
}
