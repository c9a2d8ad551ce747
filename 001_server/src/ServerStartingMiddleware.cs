/*
 * Sits in the main pipeline and holds back every request until the startup services report
 * Started. After that, only refresh polls are answered here.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Hosting.ServerStarting;

// Responds with the server starting page until the startup services are started.
public class ServerStartingMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context, StartupServicesStateAccessor startupServicesStateAccessor)
    {
        var startupServicesState = startupServicesStateAccessor.State;
        if (startupServicesState != StartupServicesState.Started)
        {
            await ServerStartingResponse.WriteAsync(context, startupServicesState.ToString());
        }
        else if (ServerStartingResponse.IsRefreshRequest(context))
        {
            // Once started, a refresh poll gets a 200 with the text Started instead of reaching
            // the app, so a client polling with the refresh header can tell the server is ready.
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync(startupServicesState.ToString());
        }
        else
        {
            await next.Invoke(context);
        }
    }
}
