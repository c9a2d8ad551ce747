/*
 * Answers with 412 and a short text body when the Min-Server-Version request header names a
 * version newer than the running application. In that case the next middleware is not called.
 * Requests without the header pass through.
 */
using Oblatix.CyveTor.Shared.SystemInformation;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.ServerVersioning
{
    public class MinServerVersionCheckMiddleware
    {
        private readonly RequestDelegate _next;

        public MinServerVersionCheckMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            string? minVersion = context.Request.Headers["Min-Server-Version"];

            // For example, a header of "5.2" against an application at 5.1.3 fails, because the
            // minor version 1 is less than 2.
            if (string.IsNullOrEmpty(minVersion) == false && SystemInfo.Current.ApplicationVersion < new Version(minVersion))
            {
                context.Response.StatusCode = 412;
                await context.Response.WriteAsync("Precondition failed: Min-Server-Version");
                return;
            }
            
            await _next(context);
        }
    }
}
