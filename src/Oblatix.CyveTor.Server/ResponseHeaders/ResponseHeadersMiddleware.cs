using Microsoft.Net.Http.Headers;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.ResponseHeaders;

/// <summary>
/// Adds security headers to every response (no MIME sniffing where the type is given, no framing by other sites, same-origin referrers) and
/// the headers set in <c>web.responseHeaders</c> (name to value; an empty value removes the header).
/// </summary>
public class ResponseHeadersMiddleware(RequestDelegate next, GlobalAppSettings appSettings)
{
    private static readonly Dictionary<string, string> DefaultHeaders = new()
    {
        [HeaderNames.XFrameOptions] = "SAMEORIGIN",
        ["Referrer-Policy"] = "same-origin"
    };

    public Task Invoke(HttpContext context)
    {
        var configuredHeaders = appSettings.GetSnapshot().Get<Dictionary<string, string>>("web.responseHeaders");
        context.Response.OnStarting(() =>
        {
            var headers = context.Response.Headers;
            foreach (var (name, value) in DefaultHeaders)
                headers.TryAdd(name, value);
            // Without a content type, "nosniff" would keep browsers from showing e.g. the plain error page.
            if (!string.IsNullOrEmpty(context.Response.ContentType))
                headers.TryAdd(HeaderNames.XContentTypeOptions, "nosniff");
            foreach (var (name, value) in configuredHeaders ?? [])
            {
                if (string.IsNullOrEmpty(value))
                    headers.Remove(name);
                else
                    headers[name] = value;
            }
            return Task.CompletedTask;
        });
        return next(context);
    }
}
