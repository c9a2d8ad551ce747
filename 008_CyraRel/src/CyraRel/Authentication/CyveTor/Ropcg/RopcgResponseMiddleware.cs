/*
 * Runs after the rest of the pipeline. When the response is a 401 that carries WWW-Authenticate:
 * Bearer and has not started, it writes a V3HomeResource body linking to the token endpoint. The
 * body is written by the first registered NewtonsoftJsonOutputFormatter. Its content type comes
 * from the request's Accept header, or from Content-Type when Accept is absent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources.V3;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg
{
    public class RopcgResponseMiddleware
    {
        private readonly RequestDelegate _next;

        public RopcgResponseMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context, IUris uris, IOptions<MvcOptions> options, IHttpResponseStreamWriterFactory writerFactory)
        {
            await _next.Invoke(context);
            // The header must equal exactly "Bearer"; several header values or added parameters do
            // not match.
            if (context.Response.Headers[HeaderNames.WWWAuthenticate] == "Bearer")
            {
                // HasStarted must be false, because headers and status can no longer change once
                // the response has begun.
                if (context.Response is {StatusCode: 401, HasStarted: false} response)
                {
                    var model = new V3HomeResource
                    {
                        Links = new[] { V3Link.Create("cyvetor/token", uris.Token()), }
                    };
                    // First throws if no NewtonsoftJsonOutputFormatter is registered in the MVC
                    // options.
                    var t = options.Value.OutputFormatters.OfType<NewtonsoftJsonOutputFormatter>().First();
                    var p = new OutputFormatterWriteContext(
                        context.Response.HttpContext,
                        writerFactory.CreateWriter,
                        typeof(V3HomeResource),
                        model);

                    var accept = (context.Request.Headers[HeaderNames.Accept].FirstOrDefault() ??
                                  context.Request.Headers[HeaderNames.ContentType].FirstOrDefault()) ?? "";

                    // For example, "application/json, text/plain" splits into two trimmed entries.
                    // The first supported media type equal to one of them, ignoring case, is
                    // chosen. Entries with parameters such as ";q=0.9" never match exactly, and
                    // without a match ContentType is left unset.
                    var mediaTypes = accept.Split(',').Select(a => a.Trim());
                    var selectedContentType = t.SupportedMediaTypes.FirstOrDefault(a => mediaTypes.Any(c => c.Equals(a, StringComparison.OrdinalIgnoreCase)));
                    if (selectedContentType != null)
                    {
                        p.ContentType = new(selectedContentType);
                    }

                    await t.WriteAsync(p);
                }
            }
        }
    }
}
