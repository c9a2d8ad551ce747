using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public class ApiHomeMiddleware
{
    private readonly RequestDelegate _next;

    public ApiHomeMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// Root requests from API clients are rewritten in place to /api before the rest of the
    /// pipeline sees them.
    /// </summary>
    public Task Invoke(HttpContext context)
    {
        // Forward home requests to Api home page
        if (string.IsNullOrEmpty(context.Request.Path) || context.Request.Path == "/")
        {
            if (context.Request.IsApiRequest())
            {
                // Don't redirect so we don't lose settings on client side
                context.Request.Path = "/api";
            }
        }
    
        return _next.Invoke(context);
    }
}
