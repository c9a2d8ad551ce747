/*
 * Drives ServerStartingMiddleware directly on hand-built contexts, with no server, to check its
 * answers before and after the startup services are marked started. InvokeAsync builds one
 * request, optionally with the CyveTor-Refresh header, and reads back the status, content type and
 * body.
 */
using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Server.Hosting;
using Oblatix.CyveTor.Server.Hosting.ServerStarting;
using Oblatix.CyveTor.Shared;

namespace CyraRel.Tests;

public class ServerStartingTests
{
    [Fact]
    public async Task Until_the_startup_services_have_started_every_request_gets_503()
    {
        MainAssembly.Current = typeof(ServerStartingMiddleware).Assembly; // as Main sets it
        // A new state starts as not started, and SetStarted changes it for the later calls.
        var state = new StartupServicesStateAccessor();
        var nextCalled = false;
        var middleware = new ServerStartingMiddleware(_ =>
        {
            nextCalled = true;
            return Task.CompletedTask;
        });

        // Before the start, a refresh request gets a plain-text 503 NotStarted and a page request
        // gets a 503 HTML starting page.
        var refresh = await InvokeAsync(middleware, state, refresh: true);
        var page = await InvokeAsync(middleware, state, refresh: false);
        state.SetStarted();
        // After the start, a refresh request gets 200 Started. The last, plain call's result is
        // not checked, and nextCalled shows the pipeline went on.
        var started = await InvokeAsync(middleware, state, refresh: true);
        await InvokeAsync(middleware, state, refresh: false);

        Assert.Equal((503, "text/plain", "NotStarted"), refresh);
        Assert.Equal((503, "text/html"), (page.Status, page.ContentType));
        Assert.Contains("CyveTor Server is starting", page.Body);
        Assert.Equal((200, "text/plain", "Started"), started);
        Assert.True(nextCalled);
    }

    private static async Task<(int Status, string? ContentType, string Body)> InvokeAsync(
        ServerStartingMiddleware middleware, StartupServicesStateAccessor state, bool refresh)
    {
        // A MemoryStream body keeps what the middleware writes, so it can be rewound and read
        // back.
        var context = new DefaultHttpContext { Response = { Body = new MemoryStream() } };
        if (refresh)
        {
            context.Request.Headers["CyveTor-Refresh"] = "true";
        }

        await middleware.InvokeAsync(context, state);
        context.Response.Body.Position = 0;
        return (context.Response.StatusCode, context.Response.ContentType, await new StreamReader(context.Response.Body).ReadToEndAsync());
    }
}
