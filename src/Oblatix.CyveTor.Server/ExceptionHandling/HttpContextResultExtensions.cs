using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Routing;

namespace Oblatix.CyveTor.Server.ExceptionHandling;

public static class HttpContextResultExtensions
{
    /// <summary>
    /// Writes an MVC action result as the response, from a middleware outside any action.
    /// </summary>
    public static Task WriteResultAsync(this HttpContext context, IActionResult result) =>
        result.ExecuteResultAsync(new ActionContext(context, context.GetRouteData(), new ActionDescriptor()));
}
