using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace Oblatix.CyveTor.Server.Web;

public static class HttpRequestUrlExtensions
{
    /// <summary>
    /// The absolute URL of a path under the application's base path, on the request's scheme and host.
    /// </summary>
    public static string GetAbsoluteUrl(this HttpRequest request, string path) =>
        UriHelper.BuildAbsolute(request.Scheme, request.Host, request.PathBase, new PathString(path.StartsWith('/') ? path : "/" + path));
}
