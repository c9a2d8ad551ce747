/*
 * Each request is classed as JavaScript, API or other, checked in that order. When its class has a
 * positive limit, the request must take a place in that class's semaphore before the rest of the
 * pipeline runs, and it releases the place in finally. The semaphores are kept in a dictionary for
 * the middleware's lifetime, and a class's semaphore is replaced when its configured limit
 * changes.
 */
using System.Collections.Concurrent;
using Microsoft.Net.Http.Headers;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.RequestThrottling;

/// <summary>
/// Limits how many requests of each <see cref="HttpRequestType"/> run at once: the limit is the setting
/// <c>web.requestThrottling.api</c>, <c>.js</c> or <c>.other</c> (unset or 0: no limit). A request over the limit
/// waits up to <c>web.requestThrottling.queueTimeoutSeconds</c> (default 30) for a free place, else gets 503.
/// </summary>
public class RequestThrottlingMiddleware(RequestDelegate next, GlobalAppSettings appSettings, ILogger<RequestThrottlingMiddleware> logger)
{
    private const int DefaultQueueTimeoutSeconds = 30;

    private readonly ConcurrentDictionary<HttpRequestType, (int Limit, SemaphoreSlim Semaphore)> _limiters = new();

    public async Task Invoke(HttpContext context)
    {
        var requestType = GetRequestType(context.Request);
        var settings = appSettings.GetSnapshot();
        var limit = settings.Get<int>($"web.requestThrottling.{requestType.ToString().ToLowerInvariant()}");
        if (limit <= 0)
        {
            await next(context);
            return;
        }

        // When the limit changes, a new semaphore sized to the new limit replaces the old one;
        // requests already running release the semaphore they took, not the new one.
        var semaphore = _limiters.AddOrUpdate(requestType,
            _ => (limit, new SemaphoreSlim(limit)),
            (_, current) => current.Limit == limit ? current : (limit, new SemaphoreSlim(limit))).Semaphore;
        var timeoutSeconds = settings.Get<int?>("web.requestThrottling.queueTimeoutSeconds") ?? DefaultQueueTimeoutSeconds;
        // Waiting also ends when the client aborts, and WaitAsync then throws
        // OperationCanceledException instead of returning false.
        if (!await semaphore.WaitAsync(TimeSpan.FromSeconds(timeoutSeconds), context.RequestAborted))
        {
            logger.LogWarning("Request throttled ({requestType}, limit {limit}): {method} {path}",
                requestType, limit, context.Request.Method, context.Request.Path);
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            context.Response.Headers[HeaderNames.RetryAfter] = "5";
            return;
        }

        try
        {
            await next(context);
        }
        finally
        {
            // The place is released whether the rest of the pipeline succeeds or throws; a request
            // that timed out never reaches this point, so it releases nothing.
            semaphore.Release();
        }
    }

    private static HttpRequestType GetRequestType(HttpRequest request) =>
        request.IsJavascriptRequest() ? HttpRequestType.Js :
        request.IsApiRequest() ? HttpRequestType.Api :
        HttpRequestType.Other;
}
