using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.CacheHandling;

/// <summary>
/// Ensures a Cache-Control header is present on all GET responses that
/// did not have an explicit Cache-Control set by the controller.
/// This prevents the browser's heuristic caching (10% of Last-Modified age)
/// from serving stale data.
/// </summary>
public class CacheControlMiddleware
{
	private readonly RequestDelegate _next;

	public CacheControlMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public async Task Invoke(HttpContext context)
	{
		// Headers can no longer change once the response has started.
		if (!context.Response.HasStarted &&
			context.Request.Method == HttpMethods.Get &&
			context.Response.GetTypedHeaders().CacheControl == null)
		{
			// no-cache with max-age 0 makes the browser revalidate on every use.
			context.Response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue
			{
				NoCache = true,
				MaxAge  = TimeSpan.FromSeconds(0)
			};
		}

		// The default is set before the rest of the pipeline runs, so later components can still
		// replace it.
		await _next(context);
	}
}
