/*
 * Middleware that settles the request's API version from the Content-Type and Accept headers
 * before later middleware runs. An unsupported version gets status 415 and ends the request
 * without calling the next step.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Server.Web;

namespace Oblatix.CyveTor.Server.Hosting
{
    public class ContentFormatSelectorMiddleware
    {
        private const int DefaultApiVersion = 3;

        private readonly RequestDelegate _next;

        public ContentFormatSelectorMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context, IWebRequest request)
        {
            var contentVersion = ApiHelper.GetApiVersionFromContentType(context.Request);
            if (contentVersion != null)
            {
                if (!ApiHelper.IsValidApiVersion(contentVersion))
                {
                    // The pipeline stops here: the error is written directly and later middleware
                    // never runs.
                    context.Response.StatusCode = 415;
                    await context.Response.WriteAsync("Unsupported content type: " + context.Request.ContentType);
                    return;
                }

                request.ApiVersion = contentVersion.Value;
            }

            // Accept is read after Content-Type and overrides it when it carries a valid version.
            // A valid Content-Type version 2 with no Accept version stays 2. When neither header
            // has a version, DefaultApiVersion 3 is used.
            var acceptVersion = ApiHelper.GetApiVersionFromAccept(context.Request);
            if (acceptVersion != null)
            {
                if (!ApiHelper.IsValidApiVersion(acceptVersion))
                {
                    context.Response.StatusCode = 415;
                    await context.Response.WriteAsync($"Unsupported accept: {context.Request.Headers[Microsoft.Net.Http.Headers.HeaderNames.Accept]}");
                    return;
                }

                request.ApiVersion = acceptVersion.Value;
            }
            else if (contentVersion == null)
            {
                request.ApiVersion = DefaultApiVersion;
            }

            await _next.Invoke(context);
        }
    }
}
