/*
 * Lets an action be chosen only when the request's resolved API version equals the given number,
 * so actions on one route can serve different versions; requests with no version resolve to 3.
 */
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public class ApiVersionAttribute : ActionMethodSelectorAttribute
{
    public int ApiVersion { get; }

    public ApiVersionAttribute(int apiVersion)
    {
        ApiVersion = apiVersion;
    }

    public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
    {
        var apiVersion = routeContext.HttpContext.Request.GetApiVersionOrDefault();
        return ApiVersion == apiVersion;
    }
}
