using Oblatix.CyveTor.Shared.Client;

namespace Oblatix.CyveTor.Server.Client;

/// <summary>
/// Gives the request its client context: the client's current time, in the time zone the client names in the header
/// <c>CyveTor-Client-TimeZone</c> (IANA or Windows id), else in the server's time zone.
/// </summary>
public class ClientContextMiddleware(RequestDelegate next, TimeProvider timeProvider)
{
    public const string TimeZoneHeaderName = "CyveTor-Client-TimeZone";

    public Task Invoke(HttpContext context, IClientContextAccessor clientContextAccessor)
    {
        clientContextAccessor.Context = new ClientContext(GetClientTime(context.Request));
        return next(context);
    }

    private DateTimeOffset GetClientTime(HttpRequest request)
    {
        var timeZoneId = request.Headers[TimeZoneHeaderName].ToString();
        return timeZoneId.Length > 0 && TimeZoneInfo.TryFindSystemTimeZoneById(timeZoneId, out var timeZone)
            ? TimeZoneInfo.ConvertTime(timeProvider.GetUtcNow(), timeZone)
            : timeProvider.GetLocalNow();
    }
}
