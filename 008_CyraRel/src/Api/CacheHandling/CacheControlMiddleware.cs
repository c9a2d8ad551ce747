/*
 * Marks GET responses no-cache with a max-age of zero unless a Cache-Control header is already
 * present or the response has started. The header is set before calling the next middleware, so
 * later components can still replace it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.CacheHandling;

public class CacheControlMiddleware(RequestDelegate next)
{
    private readonly RequestDelegate _next = next;

    public async Task Invoke(HttpContext context)
    {
        if (!context.Response.HasStarted && context.Request.Method == HttpMethods.Get && context.Response.GetTypedHeaders().CacheControl == null)
            context.Response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                MaxAge = TimeSpan.FromSeconds(0)
            };

        await _next(context);
    }
}
