using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Profiling;

/// <summary>
/// An MVC filter that times each controller action in the <see cref="Profiler"/> as <c>Controller.Action</c>.
/// </summary>
public class ActionProfilerFilter : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var name = context.ActionDescriptor is ControllerActionDescriptor descriptor
            ? $"{descriptor.ControllerName}Controller.{descriptor.ActionName}"
            : context.ActionDescriptor.DisplayName ?? context.ActionDescriptor.Id;
        using (Profiler.Task(name))
        {
            await next();
        }
    }
}
