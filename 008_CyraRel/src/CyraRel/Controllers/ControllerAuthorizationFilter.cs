/*
 * Enforces operation-based authorization on MVC controller actions. Actions that are not
 * controller actions skip the check. So do controllers whose own route template is "privateapi" or
 * starts with "privateapi/", and endpoints carrying allow-anonymous metadata. For every other
 * request, the controller's full type name picks the operations that the request token must grant,
 * and the first operation not granted turns the result into a forbid.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Controllers;

public class ControllerAuthorizationFilter : IAuthorizationFilter
{
    public void OnAuthorization(AuthorizationFilterContext context)
    {
        if (context.ActionDescriptor is not ControllerActionDescriptor descriptor)
        {
            return;
        }

        // Passing false reads only a route attribute declared on the controller type itself, so a
        // route inherited from a base class does not count.
        var routeAttribute = descriptor.ControllerTypeInfo.GetCustomAttribute<RouteAttribute>(false);
        if (routeAttribute != null)
        {
            if (routeAttribute.Template == "privateapi" || routeAttribute.Template.StartsWith("privateapi/"))
            {
                return;
            }
        }

        if (context.ActionDescriptor.EndpointMetadata.Any(x => x is IAllowAnonymous))
        {
            return;
        }

        var authorizationTokenAccessor = context.HttpContext.RequestServices.GetRequiredService<IAuthorizationTokenAccessor>();
        var requiredOperations = GetRequiredOperations(descriptor.ControllerTypeInfo.FullName!);
        // Operations are checked in the order yielded. An empty sequence, as for public website
        // controllers, lets the request through.
        foreach (var requiredOperation in requiredOperations)
        {
            if (!authorizationTokenAccessor.Token.IsAuthorized(requiredOperation))
            {
                context.Result = new ForbidResult();
                return;
            }
        }
    }

    /// <summary>
    /// Example: "Oblatix.CyveTor.Server.Controllers.WebSite.Reports.X" yields ServerSiteAccess and
    /// then ReportAccess. An Api controller yields only ServerCyveTorAccess.
    /// </summary>
    private IEnumerable<Operation> GetRequiredOperations(string controllerName)
    {
        if (controllerName.StartsWith("Oblatix.CyveTor.Server.Controllers.WebSite.Public."))
        {
            yield break;
        }

        if (controllerName.StartsWith("Oblatix.CyveTor.Server.Controllers.Api."))
        {
            yield return Operation.ServerCyveTorAccess;
        }
        else
        {
            yield return Operation.ServerSiteAccess;
        }

        if (controllerName.StartsWith("Oblatix.CyveTor.Server.Controllers.WebSite.Reports."))
        {
            yield return Operation.ReportAccess;
        }
    }
}
