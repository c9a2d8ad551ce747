/*
 * Runs the rest of the pipeline first. For a response that is 401, not yet started and whose
 * WWW-Authenticate is exactly "Bearer", it then writes a V3HomeResource whose only link,
 * "cyvetor/token", points at uris.Token(). The body is written by the first registered
 * NewtonsoftJsonOutputFormatter, with the content type chosen from the request's Accept header, or
 * from Content-Type when Accept is absent.
 */
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources.V3;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg
{
    /// <summary>
    /// Overrides the default 401 response to a Bearer challenge.
    /// We need to always return home resource so that the client can obtain the uris.
    /// </summary>
    public class RopcgResponseMiddleware
    {
        private readonly RequestDelegate _next;

        public RopcgResponseMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(
            HttpContext context,
            IUris uris,
            IOptions<MvcOptions> options,
            IHttpResponseStreamWriterFactory writerFactory)
        {
            await _next(context);

            // The comparison matches only a single header value of exactly "Bearer"; a response
            // with any other or additional WWW-Authenticate value is left unchanged.
            if (context.Response.Headers[HeaderNames.WWWAuthenticate] == "Bearer")
            {
                // HasStarted must be false because headers and status cannot change once the
                // response has begun to be sent.
                if (context.Response is {
                    StatusCode: StatusCodes.Status401Unauthorized,
                    HasStarted: false
                } response)
                {
                    var home = new V3HomeResource
                    {
                        Links = new[]
                        {
                            V3Link.Create("cyvetor/token", uris.Token())
                        }
                    };

                    // First throws if no NewtonsoftJsonOutputFormatter is registered in the MVC
                    // options.
                    var outputFormatter = options.Value.OutputFormatters
                        .OfType<Microsoft.AspNetCore.Mvc.Formatters.NewtonsoftJsonOutputFormatter>()
                        .First();

                    var writeContext = new Microsoft.AspNetCore.Mvc.Formatters.OutputFormatterWriteContext(
                        context.Response.HttpContext,
                        writerFactory.CreateWriter,
                        typeof(V3HomeResource),
                        home);

                    // Only the first header value is used, split on commas, e.g.
                    // "application/json, text/plain" gives two candidates; parameters stay
                    // attached, so "application/json;q=0.9" does not equal "application/json".
                    var acceptHeader = context.Request.Headers[HeaderNames.Accept].FirstOrDefault()
                                       ?? context.Request.Headers[HeaderNames.ContentType].FirstOrDefault()
                                       ?? "";

                    var mediaTypes = acceptHeader.Split(',').Select(mt => mt.Trim());

                    // The formatter's own order decides: the first supported type that appears
                    // among the request's candidates wins.
                    var mediaType = outputFormatter.SupportedMediaTypes
                        .FirstOrDefault(smt => mediaTypes.Any(mt => mt.Equals(smt, StringComparison.OrdinalIgnoreCase)));

                    // When nothing matches, ContentType is left unset on the write context.
                    if (mediaType is not null)
                    {
                        writeContext.ContentType = new(mediaType);
                    }

                    await outputFormatter.WriteAsync(writeContext);
                }
            }
        }
    }
}
