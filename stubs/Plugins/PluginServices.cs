// Stand-in for the outside services the server's plugins call, one local web app serving each host's paths under
// /{host}/: Zoom (zoom.us, api.zoom.us), Google (accounts.google.com, oauth2.googleapis.com, www.googleapis.com),
// Harvest (id.getharvest.com, api.harvestapp.com), Atlassian (auth.atlassian.com, api.atlassian.com) and a Jira Server's
// OAuth 2 (jira.example.com).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CyraRel.Tests.StandIns;

/// <summary>
/// The plugins' outside services on 127.0.0.1 and a free port, with what they hold: Zoom meetings, Google calendars
/// and events, Jira worklogs.
/// </summary>
public sealed class PluginServices : IAsyncDisposable
{
    public const string JiraCloudId = "cloud-1";

    private static readonly string[] Hosts = ["zoom.us", "api.zoom.us", "accounts.google.com", "oauth2.googleapis.com", "www.googleapis.com",
        "id.getharvest.com", "api.harvestapp.com", "auth.atlassian.com", "api.atlassian.com", "jira.example.com"];

    private readonly WebApplication _app;
    private int _nextWorklogId = 10000;

    private PluginServices(WebApplication app) => _app = app;

    public OAuthStandIn Zoom { get; } = new("zoom-user-1");
    public OAuthStandIn Google { get; } = new("google-user-1");
    public OAuthStandIn Harvest { get; } = new("5550001", "harvest:5550001");
    public OAuthStandIn Atlassian { get; } = new("atlassian-user-1");
    public OAuthStandIn JiraServer { get; } = new("jira-user-1");

    /// <summary>
    /// Zoom's scheduled meetings, as the API gives them (id, topic, start_time, duration in minutes).
    /// </summary>
    public ConcurrentBag<object> ZoomMeetings { get; } = [];

    /// <summary>
    /// Google calendars by id: summary, color and events (id, summary, start, end).
    /// </summary>
    public ConcurrentDictionary<string, (string Summary, string Color, (string Id, string Summary, DateTimeOffset Start, DateTimeOffset End)[] Events)> GoogleCalendars { get; } = new();

    /// <summary>
    /// Jira worklogs by id: the issue and the worklog as last written.
    /// </summary>
    public ConcurrentDictionary<int, (string IssueKey, JsonElement Worklog)> JiraWorklogs { get; } = new();

    public string BaseAddress => _app.Urls.Single();

    /// <summary>
    /// The setting <c>http.hostRewrites</c> that sends the plugins' calls here.
    /// </summary>
    public Dictionary<string, string> HostRewrites => Hosts.ToDictionary(h => h, h => $"{BaseAddress}/{h}");

    public static async Task<PluginServices> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        builder.WebHost.UseUrls($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}");
        probe.Stop();
        var services = new PluginServices(builder.Build());
        services.Map();
        await services._app.StartAsync();
        return services;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    private void Map()
    {
        _app.MapGet("/zoom.us/oauth/authorize", (HttpRequest r) => Zoom.Authorize(r));
        _app.MapPost("/zoom.us/oauth/token", (HttpRequest r) =>
        {
            var basic = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(r.Headers.Authorization.ToString()["Basic ".Length..])).Split(':');
            return TokenResult(Zoom.Token(basic[0], basic[1], r.Query["grant_type"], r.Query["code"], r.Query["redirect_uri"], r.Query["refresh_token"]));
        });
        // Gives every meeting in one page and ignores the query, unlike Zoom, whose list takes
        // filters such as type and page_size and pages through next_page_token.
        _app.MapGet("/api.zoom.us/v2/users/me/meetings", (HttpRequest r) => !Zoom.IsAuthorized(r)
            ? Results.Unauthorized()
            : Results.Json(new { page_count = 1, page_number = 1, meetings = ZoomMeetings.ToArray() }));

        _app.MapGet("/accounts.google.com/o/oauth2/v2/auth", (HttpRequest r) => Google.Authorize(r));
        _app.MapPost("/oauth2.googleapis.com/token", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            return TokenResult(Google.Token(form["client_id"], form["client_secret"], form["grant_type"], form["code"], form["redirect_uri"], form["refresh_token"]));
        });
        _app.MapGet("/www.googleapis.com/calendar/v3/users/me/calendarList", (HttpRequest r) => !Google.IsAuthorized(r)
            ? Results.Unauthorized()
            : Results.Json(new { items = GoogleCalendars.Select(c => new { id = c.Key, summary = c.Value.Summary, backgroundColor = c.Value.Color }) }));
        _app.MapGet("/www.googleapis.com/calendar/v3/users/me/calendarList/{calendarId}", (HttpRequest r, string calendarId) =>
            Google.IsAuthorized(r) && GoogleCalendars.TryGetValue(calendarId, out var c)
                ? Results.Json(new { id = calendarId, summary = c.Summary, backgroundColor = c.Color })
                : Results.NotFound());
        // Both palettes are empty in this stub, unlike Google, which lists the color ids that
        // calendars and events can use.
        _app.MapGet("/www.googleapis.com/calendar/v3/colors", (HttpRequest r) => !Google.IsAuthorized(r)
            ? Results.Unauthorized()
            : Results.Json(new { calendar = new Dictionary<string, object>(), @event = new Dictionary<string, object>() }));
        _app.MapGet("/www.googleapis.com/calendar/v3/calendars/{calendarId}/events", (HttpRequest r, string calendarId) =>
        {
            // A missing token gives 404 here, where Google answers 401. The answer is one page
            // without a nextPageToken, and every event is confirmed and timed, with a dateTime and
            // never an all-day date.
            if (!Google.IsAuthorized(r) || !GoogleCalendars.TryGetValue(calendarId, out var calendar))
            {
                return Results.NotFound();
            }

            var (from, to) = (DateTimeOffset.Parse(r.Query["timeMin"]!), DateTimeOffset.Parse(r.Query["timeMax"]!));
            return Results.Json(new
            {
                items = calendar.Events.Where(e => e.End > from && e.Start < to).Select(e => new
                    { id = e.Id, status = "confirmed", summary = e.Summary, start = new { dateTime = e.Start.ToString("O") }, end = new { dateTime = e.End.ToString("O") } })
            });
        });

        _app.MapGet("/id.getharvest.com/oauth2/authorize", (HttpRequest r) => Harvest.Authorize(r));
        _app.MapPost("/id.getharvest.com/api/v2/oauth2/token", async (HttpRequest r) =>
        {
            var body = await r.ReadFromJsonAsync<Dictionary<string, string?>>() ?? [];
            return TokenResult(Harvest.Token(body.GetValueOrDefault("client_id"), body.GetValueOrDefault("client_secret"), body.GetValueOrDefault("grant_type"),
                body.GetValueOrDefault("code"), body.GetValueOrDefault("redirect_uri"), body.GetValueOrDefault("refresh_token")));
        });
        _app.MapGet("/api.harvestapp.com/v2/users/me", (HttpRequest r) => Harvest.IsAuthorized(r) && r.Headers["Harvest-Account-Id"] == Harvest.Account
            ? Results.Json(new { id = 42, email = "harvest.user@example.com" })
            : Results.Unauthorized());

        _app.MapGet("/auth.atlassian.com/authorize", (HttpRequest r) => Atlassian.Authorize(r));
        _app.MapPost("/auth.atlassian.com/oauth/token", async (HttpRequest r) =>
        {
            var body = await r.ReadFromJsonAsync<Dictionary<string, string?>>() ?? [];
            return TokenResult(Atlassian.Token(body.GetValueOrDefault("client_id"), body.GetValueOrDefault("client_secret"), body.GetValueOrDefault("grant_type"),
                body.GetValueOrDefault("code"), body.GetValueOrDefault("redirect_uri"), body.GetValueOrDefault("refresh_token")));
        });
        _app.MapGet("/jira.example.com/rest/oauth2/latest/authorize", (HttpRequest r) => JiraServer.Authorize(r));
        _app.MapPost("/jira.example.com/rest/oauth2/latest/token", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            return TokenResult(JiraServer.Token(form["client_id"], form["client_secret"], form["grant_type"], form["code"], form["redirect_uri"],
                form["refresh_token"], form["code_verifier"]));
        });
        _app.MapGet("/api.atlassian.com/oauth/token/accessible-resources", (HttpRequest r) => Atlassian.IsAuthorized(r)
            ? Results.Json(new[] { new { id = JiraCloudId, name = "Example site", url = "https://example.atlassian.net" } })
            : Results.Unauthorized());
        _app.MapMethods("/api.atlassian.com/ex/jira/{cloudId}/rest/api/2/issue/{issueKey}/worklog/{worklogId:int?}", ["POST", "PUT", "DELETE"],
            async (HttpRequest r, string cloudId, string issueKey, int? worklogId) =>
            {
                // Any issue key is accepted, unlike Jira, which answers 404 for an issue that does
                // not exist. The stored worklog is the body as sent with only id and author added;
                // no field is checked or computed.
                if (!Atlassian.IsAuthorized(r) || cloudId != JiraCloudId || worklogId is { } known && !JiraWorklogs.ContainsKey(known))
                {
                    return Results.NotFound();
                }

                if (r.Method == "DELETE")
                {
                    JiraWorklogs.TryRemove(worklogId!.Value, out _);
                    return Results.NoContent();
                }

                var id = worklogId ?? Interlocked.Increment(ref _nextWorklogId);
                var sent = await r.ReadFromJsonAsync<Dictionary<string, JsonElement>>() ?? [];
                sent["id"] = JsonSerializer.SerializeToElement(id.ToString());
                sent["author"] = JsonSerializer.SerializeToElement(new { accountId = Atlassian.Account });
                JiraWorklogs[id] = (issueKey, JsonSerializer.SerializeToElement(sent));
                return Results.Json(sent, statusCode: worklogId == null ? 201 : 200);
            });
    }

    private static IResult TokenResult(object? tokens) => tokens == null ? Results.BadRequest(new { error = "invalid_grant" }) : Results.Json(tokens);
}
