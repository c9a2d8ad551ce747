/*
 * Works out which API version a request asks for and whether a request should be treated as an API
 * call rather than a browser page. The version comes from a vendor Content-Type first, then from a
 * vendor Accept type, and otherwise falls back to DefaultApiVersion. IsValidApiVersion checks a
 * version against the settable supported range. IsApiRequest excludes MCP requests, accepts
 * Bearer-authenticated ones, and otherwise decides from the Accept header.
 */
using System.Linq;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using Oblatix.CyveTor.Server.Mcp;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Http;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public static class ApiHelper
{
    public const int DefaultApiVersion = 3;

    public static int MinSupportedApiVersion { get; set; } = 2;

    public static int MaxSupportedApiVersion { get; set; } = 3;

    public static int? GetApiVersionFromContentType(this HttpRequest request)
    {
        var parsedRequestContentType = request.ContentType is null ? null : ParsedMediaType.Parse(request.ContentType);

        // Only a vendor subtype yields a version; any other content type gives null.
        return parsedRequestContentType?.IsVendorSubType == true ? parsedRequestContentType.ApiVersion : null;
    }

    public static int? GetApiVersionFromAccept(this HttpRequest request)
    {
        var acceptedTypes = request.Headers[HeaderNames.Accept]
            .SelectMany(h => h.Split(','))
            .Select(ct => ct.Trim())
            .Select(ParsedMediaType.Parse)
            .Where(p => p.IsVendorSubType)
            .ToArray();

        // Preferred version is in the first element of the list. We validate it - if not valid, we try to parse the next element
        var preferredValidVersion = acceptedTypes
            .FirstOrDefault(a => IsValidApiVersion(a.ApiVersion))
            ?.ApiVersion;

        // No valid versions, just return the first parsed one
        if (!preferredValidVersion.HasValue)
        {
            // Example: with a supported range of 2 to 3, vendor types carrying 5 and then 3 give
            // 3. With only 5 present, 5 is returned here without validation.
            return acceptedTypes.FirstOrDefault()?.ApiVersion;
        }

        return preferredValidVersion;
    }

    public static int GetApiVersionOrDefault(this HttpRequest request)
    {
        var apiVersionFromContentType = GetApiVersionFromContentType(request);
        // The Content-Type version wins even when Accept asks for another. Accept is consulted
        // only when Content-Type gives no version, and the default 3 is used after that.
        if (apiVersionFromContentType is null)
        {
            return GetApiVersionFromAccept(request) ?? DefaultApiVersion;
        }

        return apiVersionFromContentType.Value;
    }

    public static bool IsValidApiVersion(int? apiVersion)
    {
        // A null version compares false on both sides, so it is never valid.
        return apiVersion >= MinSupportedApiVersion && apiVersion <= MaxSupportedApiVersion;
    }

    public static bool IsApiRequest(this HttpRequest request)
    {
        if (request.IsMcpRequest())
        {
            return false;
        }

        if (AuthenticationHeaderValue.TryParse(request.Headers[HeaderNames.Authorization], out var authenticationHeaderValue)
            && authenticationHeaderValue.Scheme.EqualsIgnoringCase("Bearer"))
        {
            return true;
        }

        // Only the first Accept header value is inspected, and media-type parameters after ';' are
        // dropped. With no Accept header the list is empty, so the request counts as an API
        // request.
        var acceptTypes = (request.Headers[HeaderNames.Accept].FirstOrDefault() ?? string.Empty)
            .Split(',')
            .Select(ct => ct.Trim().Split(';')[0])
            .Where(ct => !string.IsNullOrEmpty(ct))
            .ToArray()
            .Select(at => at);
        return !acceptTypes.Any(mt => string.Compare(mt, MediaTypes.TextHtml, StringComparison.OrdinalIgnoreCase) == 0
            || string.Compare(mt, "*/*", StringComparison.OrdinalIgnoreCase) == 0);
    }

    public static bool IsNonBrowserRequest(this HttpRequest request)
    {
        return request.IsApiRequest() || request.IsMcpRequest();
    }

    public static bool IsJavascriptRequest(this HttpRequest request)
    {
        return request.Headers["Request-Source"] == "javascript";
    }
}
