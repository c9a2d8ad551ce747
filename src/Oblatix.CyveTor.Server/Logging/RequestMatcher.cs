/*
 * Create parses the listed addresses once and logs and skips any that do not parse. IsMatch then
 * checks each request in turn: the debug switch, the remote address, the path prefix, and last the
 * client environment's device name and environment id. The environment is read only when one of
 * those two lists is set. Paths are given a single leading slash when the matcher is built.
 */
using System.Net;
using Oblatix.CyveTor.Server.ClientEnvironmentHandling;

namespace Oblatix.CyveTor.Server.Logging;

/// <summary>
/// Decides which HTTP requests the request log writes, from the setting <c>diagnostics.requestLogging</c>: all requests
/// while debug logging is on (if <see cref="RequestLoggingSettings.LogAllDebugRequests"/>), else those whose client
/// address, device name (<c>CyveTor-Env-DeviceSystemName</c>), environment id or path start is listed.
/// </summary>
public class RequestMatcher
{
    /// <summary>
    /// Called on each request, so turning debug logging on or off takes effect without rebuilding
    /// the matcher.
    /// </summary>
    private readonly Func<bool> _isDebugEnabled;
    private readonly RequestLoggingSettings _settings;
    private readonly IPAddress[] _addresses;
    private readonly PathString[] _paths;

    private RequestMatcher(Func<bool> isDebugEnabled, RequestLoggingSettings settings, IPAddress[] addresses)
    {
        _isDebugEnabled = isDebugEnabled;
        _settings = settings;
        _addresses = addresses;
        // "logs", "/logs" and "//logs" all become "/logs".
        _paths = (settings.Paths ?? []).Select(p => new PathString("/" + p.TrimStart('/'))).ToArray();
    }

    public static RequestMatcher Create(Func<bool> isDebugEnabled, RequestLoggingSettings settings, ILogger<RequestMatcher> logger)
    {
        var addresses = new List<IPAddress>();
        foreach (var address in settings.Addresses ?? [])
        {
            if (IPAddress.TryParse(address, out var ipAddress))
                addresses.Add(ipAddress);
            else
                logger.LogWarning("Request logging: invalid address '{address}' ignored", address);
        }
        return new RequestMatcher(isDebugEnabled, settings, addresses.ToArray());
    }

    public bool IsMatch(HttpContext context)
    {
        if (_settings.LogAllDebugRequests && _isDebugEnabled())
            return true;

        var remoteAddress = context.Connection.RemoteIpAddress;
        if (remoteAddress != null && _addresses.Any(a => a.Equals(remoteAddress) ||
                remoteAddress.IsIPv4MappedToIPv6 && a.Equals(remoteAddress.MapToIPv4())))
            return true;

        // Whole segments are compared, ignoring case: "/api" matches "/API/x" but not "/apix".
        if (_paths.Any(p => context.Request.Path.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase)))
            return true;

        // Returns early when neither list is set, so the client environment is not read.
        if (_settings.DeviceNames == null && _settings.EnvironmentIds == null)
            return false;

        var environment = context.GetClientEnvironment();
        return Contains(_settings.DeviceNames, environment.DeviceSystemName) ||
               Contains(_settings.EnvironmentIds, environment.EnvironmentId);
    }

    /// <summary>
    /// A null value or a null list never matches, and names are compared ignoring case.
    /// </summary>
    private static bool Contains(string[]? values, string? value) =>
        value != null && values?.Contains(value, StringComparer.OrdinalIgnoreCase) == true;
}
