/*
 * Middleware that logs selected requests and their responses and echoes the caller's X-Request-ID
 * header back. On the first request it builds a RequestMatcher from the
 * "diagnostics.requestLogging" setting under a lock and subscribes to setting changes, which
 * rebuild the matcher only when the values differ. Each Invoke asks the matcher once, logs the
 * request, runs the rest of the pipeline, then logs the response in a finally block. Sensitive
 * headers are redacted, and both logging steps catch their own exceptions so a failed log entry
 * does not fail the request.
 */
using System.Diagnostics;
using System.Net;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Http.Extensions;

namespace Oblatix.CyveTor.Server.Logging;

public class RequestLoggingMiddleware
{
    /// <summary>
    /// Shared fallback returned when reading headers throws, so the log line still has a headers
    /// value.
    /// </summary>
    private static readonly string[] HeadersUnavailable = { "<headers unavailable>" };

    /// <summary>
    /// Header values replaced by &lt;redacted&gt;; matching ignores case, so "cookie" is caught
    /// too.
    /// </summary>
    private static readonly HashSet<string> SensitiveHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Authorization", "Proxy-Authorization", "Cookie", "Set-Cookie"
    };

    private readonly RequestDelegate _next;
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<RequestLoggingMiddleware> _logger;
    private readonly ILogger<RequestMatcher> _requestMatcherLogger;

    private RequestMatcher? _requestMatcher;
    private readonly object _requestMatcherInitializationLock = new();
    /// <summary>
    /// If building the matcher fails it stays null and initialization retries on the next request;
    /// this flag keeps those retries from subscribing a second time.
    /// </summary>
    private bool _subscribedToAppSettings;
    private RequestLoggingSettings _requestLoggingSettings = RequestLoggingSettings.Default;

    public RequestLoggingMiddleware(
        RequestDelegate next,
        GlobalAppSettings appSettings,
        ILogger<RequestLoggingMiddleware> logger,
        ILogger<RequestMatcher> requestMatcherLogger)
    {
        _next = next;
        _appSettings = appSettings;
        _logger = logger;
        _requestMatcherLogger = requestMatcherLogger;
    }

    public async Task Invoke(HttpContext context)
    {
        // Unlocked fast check; InitializeRequestMatcher repeats it inside the lock so concurrent
        // first requests build one matcher.
        if (_requestMatcher == null)
            InitializeRequestMatcher();

        // Decided once per request so request and response are logged as a pair even if settings
        // change mid-request; a null matcher means no logging.
        bool shouldLogRequest = _requestMatcher?.IsMatch(context) ?? false;

        try
        {
            if (shouldLogRequest)
                LogRequest(context);

            // Response headers cannot be changed once the response has started, hence the
            // HasStarted check.
            if (context.Request.Headers.TryGetValue("X-Request-ID", out var requestIdHeader) &&
                !context.Response.HasStarted)
            {
                context.Response.Headers.Append("X-Request-ID", requestIdHeader);
            }

            await _next.Invoke(context);
        }
        finally
        {
            // In finally so the response is logged even when later middleware throws, with
            // whatever status code is set at that moment.
            if (shouldLogRequest)
                LogResponse(context);
        }
    }

    private void LogRequest(HttpContext context)
    {
        try
        {
            _logger.LogInformation(
                "Received HttpRequest [{requestId}] from {remoteAddress} using connection {connectionId}: {requestMethod} {requestUrl} {headers}",
                Activity.Current?.Id,
                context.Connection.RemoteIpAddress,
                context.Connection.Id,
                context.Request.Method,
                context.Request.GetDisplayUrl(),
                TryGetHeaders(context.Request.Headers));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error logging HttpRequest");
        }
    }

    private void LogResponse(HttpContext context)
    {
        try
        {
            // The authenticated field is empty when there is no identity; the status name is
            // filled only for codes defined in HttpStatusCode, e.g. 404 gives NotFound, 499 gives
            // null.
            _logger.Log(
                LogLevel.Information,
                "Sending HttpResponse [{requestId}] for {authenticated} user {username}: {statusCode} {statusCodeName} {headers}",
                Activity.Current?.Id,
                context.User.Identity == null
                    ? ""
                    : context.User.Identity.IsAuthenticated
                        ? "authenticated"
                        : "unauthenticated",
                TryGetUserIdentityName(context),
                context.Response.StatusCode,
                Enum.IsDefined(typeof(HttpStatusCode), context.Response.StatusCode)
                    ? (HttpStatusCode?)context.Response.StatusCode
                    : null,
                TryGetHeaders(context.Response.Headers));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error logging HttpResponse");
        }
    }

    private string[] TryGetHeaders(IHeaderDictionary headers)
    {
        try
        {
            // Other headers use KeyValuePair.ToString, e.g. "[Accept, text/html]"; sensitive ones
            // become "[Cookie, <redacted>]" with the key kept as sent.
            return headers.Select(h => SensitiveHeaders.Contains(h.Key) ? $"[{h.Key}, <redacted>]" : h.ToString()).ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting headers");
            return HeadersUnavailable;
        }
    }

    private string TryGetUserIdentityName(HttpContext context)
    {
        try
        {
            return context.User.Identity?.Name;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting user identity name");
            return null;
        }
    }

    private void InitializeRequestMatcher()
    {
        lock (_requestMatcherInitializationLock)
        {
            if (_requestMatcher != null)
                return;

            // Errors are caught inside OnAppSettingsChanged, so the subscription below still
            // happens when the first build fails.
            OnAppSettingsChanged(_appSettings.GetSnapshot());
            if (!_subscribedToAppSettings)
            {
                _appSettings.Subscribe(OnAppSettingsChanged);
                _subscribedToAppSettings = true;
            }
        }
    }

    public void OnAppSettingsChanged(IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        try
        {
            var requestLoggingSettings =
                appSettingsSnapshot.Get<RequestLoggingSettings>("diagnostics.requestLogging") ??
                RequestLoggingSettings.Default;

            // AreEqualTo compares the lists element by element, so an unchanged snapshot neither
            // rebuilds the matcher nor logs a change.
            if (_requestMatcher == null || !_requestLoggingSettings.AreEqualTo(requestLoggingSettings))
            {
                // The Debug check is passed as a delegate rather than a fixed bool, so the matcher
                // can read the logger's current level.
                _requestMatcher = RequestMatcher.Create(
                    () => _logger.IsEnabled(LogLevel.Debug),
                    requestLoggingSettings,
                    _requestMatcherLogger);

                // Stored only after Create succeeds; if it throws, the old settings stay and the
                // next snapshot is compared against them.
                _requestLoggingSettings = requestLoggingSettings;

                _logger.LogInformation(
                    "Request logging settings changed to {requestLoggingSettings}",
                    requestLoggingSettings.ToDotNetJson());
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting request logging settings");
        }
    }
}
