using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Profiling;

/// <summary>
/// Times every HTTP request in the <see cref="Profiler"/>, by method and first path segment (e.g. <c>GET /api</c>).
/// </summary>
public class RequestProfilerMiddleware(RequestDelegate next)
{
    public async Task Invoke(HttpContext context)
    {
        var path = string.IsNullOrEmpty(context.Request.Path.Value) ? "/" : context.Request.Path.Value;
        // Searching from index 1 skips the leading slash: "/api/users" gives "/api", and "/" stays
        // "/".
        var firstSegmentEnd = path.IndexOf('/', 1);
        var area = firstSegmentEnd < 0 ? path : path[..firstSegmentEnd];
        // Lower-cased, so paths differing only in case share one task.
        using (Profiler.NewTask($"Request {context.Request.Method} {area.ToLowerInvariant()}"))
        {
            await next(context);
        }
    }
}
