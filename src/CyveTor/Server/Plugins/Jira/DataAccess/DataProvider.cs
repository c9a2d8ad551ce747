/*
 * Sends create, update and delete requests for a user's worklogs to an issue's worklog endpoint
 * and gets credentials through ServerAuthenticationService on every request. Create and update
 * turn the worklog into a DTO whose start carries the time zone's offset, send it through the
 * shared SendAsync, and map Jira's reply back onto the sent worklog, keeping the fields Jira does
 * not return. Any non-success status becomes an HttpRequestException that carries Jira's response
 * body and status code.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using CyveTor.Server.Plugins.Jira.Authentication;
using CyveTor.Server.Plugins.Jira.DataAccess.Models;
using CyveTor.Server.Plugins.Jira.Worklogs.Model;
using Oblatix.CyveTor.Shared.Json;

namespace CyveTor.Server.Plugins.Jira.DataAccess;

/// <summary>
/// Writes a user's worklogs to Jira with the user's own connection (REST API v2: on Jira Cloud through
/// api.atlassian.com for the connected site, else at the Jira Server's address). Worklog times are in the user's
/// time zone.
/// </summary>
public class DataProvider(ServerAuthenticationService serverAuthenticationService, IHttpClientFactory httpClientFactory)
{
    public async Task<Worklog> CreateWorkLogAsync(Worklog worklog, int userId, TimeZoneInfo timeZone, CancellationToken cancellationToken)
    {
        // Create posts to the issue's worklog collection with no id in the path, and the reply
        // body is taken as the created worklog.
        var created = await SendAsync(HttpMethod.Post, worklog.IssueKey, null, userId, ToDto(worklog, timeZone), cancellationToken).ConfigureAwait(false);
        return FromDto(created!, worklog, timeZone);
    }

    public async Task<Worklog> UpdateWorkLogAsync(Worklog worklog, int userId, TimeZoneInfo timeZone, CancellationToken cancellationToken)
    {
        // An update needs the worklog's id for the path, so a worklog without one fails here
        // before any token or HTTP work.
        var id = worklog.Id ?? throw new ArgumentException("The worklog has no id.", nameof(worklog));
        var updated = await SendAsync(HttpMethod.Put, worklog.IssueKey, id, userId, ToDto(worklog, timeZone), cancellationToken).ConfigureAwait(false);
        return FromDto(updated!, worklog, timeZone);
    }

    /// <summary>
    /// Delete sends no body, and because SendAsync returns null for DELETE, it yields no worklog.
    /// </summary>
    public Task DeleteWorkLogAsync(string issueKey, int? worklogId, int userId, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Delete, issueKey, worklogId ?? throw new ArgumentNullException(nameof(worklogId)), userId, null, cancellationToken);

    private async Task<JiraWorklogDto?> SendAsync(HttpMethod method, string issueKey, int? worklogId, int userId,
        JiraWorklogDto? content, CancellationToken cancellationToken)
    {
        // Authentication runs on each call, so a rotated refresh token is already saved before the
        // request goes out.
        var (credentials, configuration) = await serverAuthenticationService.EnsureAuthenticatedAsync(userId, cancellationToken).ConfigureAwait(false);
        // A trailing slash on the server address is trimmed so that the API root never contains a
        // double slash.
        var apiRoot = configuration.IsCloud
            ? $"https://api.atlassian.com/ex/jira/{credentials.CloudId}/rest/api/2"
            : $"{configuration.ServerUrl!.TrimEnd('/')}/rest/api/2";
        // The issue key is escaped for the path. With a worklog id of 42 the URL ends in
        // /worklog/42; without an id it ends in /worklog.
        using var request = new HttpRequestMessage(method,
            $"{apiRoot}/issue/{Uri.EscapeDataString(issueKey)}/worklog{(worklogId != null ? $"/{worklogId}" : "")}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.AccessToken);
        if (content != null)
        {
            request.Content = JsonContent.Create(content, options: JsonOptions.Default);
        }

        using var httpClient = httpClientFactory.CreateClient();
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read into the message so the caller sees Jira's reason, and the status code
        // is kept on the exception.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Jira refused {method} of a worklog of {issueKey}: {await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)}",
                null, response.StatusCode);
        }
        // DELETE replies are not parsed; POST and PUT replies are read with the same JSON options
        // used for the request.
        return method == HttpMethod.Delete
            ? null
            : await response.Content.ReadFromJsonAsync<JiraWorklogDto>(JsonOptions.Default, cancellationToken).ConfigureAwait(false);
    }

    private static JiraWorklogDto ToDto(Worklog worklog, TimeZoneInfo timeZone)
    {
        // The offset is taken for the worklog's own start, so the daylight saving rule in force at
        // that time applies rather than the current one.
        var offset = timeZone.GetUtcOffset(worklog.Started);
        // The hhmm format prints no sign, so the sign is added by hand. A start of 09:30 in a zone
        // at UTC+02:00 gives T09:30:00.000+0200, and at UTC-05:30 it gives -0530.
        var started = worklog.Started.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture)
                      + (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hhmm", CultureInfo.InvariantCulture);
        // Id and author are sent as null, because Jira fills them in.
        return new JiraWorklogDto(null, null, worklog.Comment, started, worklog.TimeSpentSeconds);
    }

    /// <summary>
    /// Jira's reply overrides id, time spent, start and comment, and other fields keep the sent
    /// values. The start is converted from Jira's offset into the user's zone and its offset
    /// dropped, a missing comment becomes empty, and the author takes the account id, else key,
    /// else name, keeping the sent author where Jira returns none.
    /// </summary>
    private static Worklog FromDto(JiraWorklogDto dto, Worklog sent, TimeZoneInfo timeZone) =>
        sent with
        {
            Id = int.Parse(dto.Id!, CultureInfo.InvariantCulture),
            TimeSpentSeconds = dto.TimeSpentSeconds,
            Started = TimeZoneInfo.ConvertTime(DateTimeOffset.Parse(dto.Started, CultureInfo.InvariantCulture), timeZone).DateTime,
            Comment = dto.Comment ?? "",
            Author = dto.Author is { } author ? new JiraUser(author.AccountId ?? author.Key ?? author.Name!) : sent.Author
        };
}
