/*
 * Takes a snapshot of the current request's URL, host, client address, path base and accepted
 * media types at construction, so an active HttpContext must exist at that moment. ApiVersion is
 * the only writable value; the content-format middleware sets it later.
 */
using System;
using System.Linq;
using System.Net.Mime;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Net.Http.Headers;
using Oblatix.CyveTor.Server.Web;

namespace Oblatix.CyveTor.Server.Hosting
{
    public class AspNetWebRequest : IWebRequest
    {
        public Uri Url { get; }
        public string ClientAddress { get; }
        public ContentType[] AcceptTypes { get; }

        /// <summary>
        /// Api version is determined by accept and content type header of the request.
        /// </summary>
        public int ApiVersion { get; set; }
        
        public string UserHostName { get; }
        public string PathBase { get; }

        public AspNetWebRequest(IHttpContextAccessor httpContextAccessor)
        {
            Url = new Uri(httpContextAccessor.HttpContext.Request.GetEncodedUrl());
            UserHostName = httpContextAccessor.HttpContext.Request.Host.ToString();
            ClientAddress = httpContextAccessor.HttpContext.Connection.RemoteIpAddress?.ToString();
            AcceptTypes = CreateAcceptTypes(httpContextAccessor.HttpContext);
            PathBase = httpContextAccessor.HttpContext.Request.PathBase;
        }

        /// <summary>
        /// Splits the first Accept header value on commas and trims each entry. For example,
        /// "text/html, application/json" yields two entries, and a missing header yields an empty
        /// array. A malformed entry makes the ContentType constructor throw.
        /// </summary>
        private ContentType[] CreateAcceptTypes(HttpContext context)
        {
            return (context.Request.Headers[HeaderNames.Accept].FirstOrDefault() ?? string.Empty)
                        .Split(',')
                        .Select(ct => ct.Trim())
                        .Where(ct => !string.IsNullOrEmpty(ct))
                        .Select(ct => new ContentType(ct))
                        .ToArray();
        }
    }
}
