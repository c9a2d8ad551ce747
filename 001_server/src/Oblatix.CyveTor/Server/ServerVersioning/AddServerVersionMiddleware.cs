/*
 * Adds environment headers to each response and then calls the next middleware. The application
 * string and environment id are cached in fields, which are shared across requests because
 * conventional middleware is created once. The cache is dropped when SystemInfo.Current is
 * replaced by a different instance. API version 2 requests also get server version headers.
 */
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.SystemInformation;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.ServerVersioning
{
    public class AddServerVersionMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly GlobalAppSettings _globalAppSettings;
        private SystemInfo? _currentSystemInfo;
        private string? _environmentId;
        private string? _application;

        public AddServerVersionMiddleware(RequestDelegate next, GlobalAppSettings globalAppSettings)
        {
            _next = next;
            _globalAppSettings = globalAppSettings;
        }

        public async Task Invoke(HttpContext context, IWebRequest request)
        {
            // A reference comparison detects that SystemInfo.Current was swapped, which forces
            // both cached values to be rebuilt.
            if (ReferenceEquals(_currentSystemInfo, SystemInfo.Current) == false)
            {
                _currentSystemInfo = SystemInfo.Current;
                _application = null;
                _environmentId = null;
            }

            // A null id is not cached because ??= tries again, so settings are read on every
            // request until an id exists.
            _environmentId ??= _globalAppSettings.GetSnapshot().GetEnvironmentEnvironmentId();
            _application ??= $"{SystemInfo.Current.ApplicationName};{SystemInfo.Current.ApplicationVersion}";

            // The header is formatted as name;version, with a semicolon between the application
            // name and its version.
            context.Response.Headers.Append("CyveTor-Env-Application", _application);
            
            if (_environmentId != null)
            {
                context.Response.Headers.Append("CyveTor-Env-EnvironmentId", _environmentId);
            }

            if (request.ApiVersion == 2)
            {
                // The indexer overwrites any existing value, while the headers above use Append.
                context.Response.Headers["CyveTor-Server-Version"] = SystemInfo.Current.ApplicationVersionString;
                context.Response.Headers["Server-Version"] = SystemInfo.Current.ApplicationVersionString;
            }
            
            await _next(context);
        }
    }
}
