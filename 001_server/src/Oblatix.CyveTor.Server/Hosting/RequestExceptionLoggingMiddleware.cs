/*
 * Logs exceptions thrown by later middleware. If the client has already aborted the request, the
 * exception is logged at information level and swallowed. Any other exception is logged as an
 * error with the request method and full path, then rethrown so outer handlers still see it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Hosting
{
    public class RequestExceptionLoggingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger _logger;

        public RequestExceptionLoggingMiddleware(RequestDelegate next, ILogger<RequestExceptionLoggingMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            try
            {
                await _next.Invoke(context);
            }
            catch (Exception ex) when (context.RequestAborted.IsCancellationRequested)
            {
                _logger.LogInformation($"Request canceled: {ex}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing request {requestMethod} {requestPath}", context.Request.Method, (context.Request.PathBase + context.Request.Path));
                throw;
            }
        }
    }
}
