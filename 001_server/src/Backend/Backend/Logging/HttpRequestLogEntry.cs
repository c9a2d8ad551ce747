/*
 * Immutable snapshot of one incoming HTTP request for logging: numeric request id, caller IP,
 * method, URL and headers as strings, all set once through the constructor.
 */
namespace Oblatix.CyveTor.Server.Logging;

public class HttpRequestLogEntry
{
    public long RequestId { get; }
    public string RemoteIpAddress { get; }
    public string Method { get; }
    public string Url { get; }
    public IReadOnlyList<string> Headers { get; }

    public HttpRequestLogEntry(
        long requestId,
        string remoteIpAddress,
        string method,
        string url,
        IReadOnlyList<string> headers)
    {
        RequestId = requestId;
        RemoteIpAddress = remoteIpAddress;
        Method = method;
        Url = url;
        Headers = headers;
    }
}
