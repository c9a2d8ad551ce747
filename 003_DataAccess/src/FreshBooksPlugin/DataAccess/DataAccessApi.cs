/*
 * Wraps the FreshBooks REST API for the rest of the plugin, turning JSON responses into DTOs for
 * the user, projects, clients and time entries. Every public method builds a relative URL and
 * hands it to SendAsync. SendAsync adds the bearer token, prefixes the API host, and turns a
 * non-success status into an admin notification plus an exception. Except for GetUserDataAsync,
 * each method first reads the FreshBooks settings snapshot and does nothing when it is null. The
 * list methods are lazy async streams that fetch one page of 100 items each time the caller
 * iterates past the previous page.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Json;
using CyveTor.Server.Plugins.FreshBooks.Authentication;
using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;
using CyveTor.Server.Plugins.FreshBooks.DataAccess.RequestsAndResponses;
using CyveTor.Server.Plugins.FreshBooks.DataAccess.Responses;
using CyveTor.Server.Plugins.FreshBooks.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess;

public class DataAccessApi
{
    private readonly ServerAuthenticationService _serverAuthenticationService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly NotificationService _notificationService;
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<DataAccessApi> _logger;

    public DataAccessApi(
        ServerAuthenticationService serverAuthenticationService,
        IHttpClientFactory httpClientFactory,
        NotificationService notificationService,
        GlobalAppSettings appSettings,
        ILogger<DataAccessApi> logger)
    {
        _serverAuthenticationService = serverAuthenticationService;
        _httpClientFactory = httpClientFactory;
        _notificationService = notificationService;
        _appSettings = appSettings;
        _logger = logger;
    }

    /// <summary>
    /// Passes the caller's token explicitly, so that token is the one sent in the header. SendAsync
    /// still calls EnsureAuthenticatedAsync first, but it does not throw when stored credentials
    /// are missing.
    /// </summary>
    public async Task<FreshBooksUserDto> GetUserDataAsync(
        string accessToken,
        CancellationToken cancellationToken)
    {
        var result = await SendAsync(HttpMethod.Get, "/auth/api/v1/users/me", cancellationToken, accessToken)
            .ConfigureAwait(false);

        if (result == null)
            throw new HttpRequestException("No response from FreshBooks");

        // The user sits inside a Response wrapper; a null document or a null wrapper both end in
        // an exception rather than a null return.
        var getProjectResponse = JsonSerializer.Deserialize<FreshBooksUserResponse>(result, JsonOptions.Default);
        if (getProjectResponse?.Response == null)
            throw new HttpRequestException($"Could not parse user from {result}");

        return getProjectResponse.Response;
    }

    /// <summary>
    /// Items are yielded as each page arrives, so the next page is only requested when the caller
    /// keeps enumerating. Cancellation passed to WithCancellation reaches every request through
    /// EnumeratorCancellation.
    /// </summary>
    public async IAsyncEnumerable<FreshBooksProjectDto> GetProjectsAsync(DateTime? since,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The snapshot is read once per enumeration, so settings changed mid-stream do not affect
        // later pages.
        var settings = _appSettings.GetSnapshot().GetFreshBooksSettings();
        if (settings == null)
        {
            _logger.LogInformation("Not getting projects. Settings not set");
            yield break;
        }

        // The "s" format gives a sortable yyyy-MM-ddTHH:mm:ss value with no offset. The trailing
        // "&" lets the page parameters be appended directly.
        string url = since != null
            ? $"/projects/business/{settings.BusinessId}/projects?skip_group=false&updated_since={since:s}&"
            : $"/projects/business/{settings.BusinessId}/projects?skip_group=false&";

        if (!settings.ShowCompletedProjects)
        {
            url += "complete=false&";
        }

        // Starting with pages = 1 guarantees one request. If the first response reports 3 pages,
        // page goes 2, 3, then 4 > 3 stops the loop. A null Meta.Pages keeps the previous count,
        // so a first page without it ends after one request.
        int? page = 1;
        int pages = 1;

        while (page <= pages)
        {
            var result = await SendAsync(HttpMethod.Get, url + $"page={page}&per_page=100", cancellationToken)
                .ConfigureAwait(false);

            if (result == null)
                throw new HttpRequestException("No response from FreshBooks");

            var getProjectResponse = JsonSerializer.Deserialize<GetProjectResponseDto>(result, JsonOptions.Default);
            if (getProjectResponse == null)
                throw new HttpRequestException($"Could not get project data from {result}");

            foreach (var project in getProjectResponse.Projects)
            {
                yield return project;
            }

            page++;
            if (getProjectResponse.Meta.Pages != null)
                pages = getProjectResponse.Meta.Pages.Value;
        }
    }

    /// <summary>
    /// Clients are addressed by AccountId rather than BusinessId. Their paging count lives in
    /// Response.Result instead of a Meta block.
    /// </summary>
    public async IAsyncEnumerable<FreshBooksClientDto> GetClientsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        FreshBooksSettings settings = _appSettings.GetSnapshot().GetFreshBooksSettings();

        if (settings == null)
        {
            _logger.LogInformation("Not getting clients. Settings not set");
            yield break;
        }

        int? page = 1;
        int pages = 1;

        while (page <= pages)
        {
            var result = await SendAsync(HttpMethod.Get, $"/accounting/account/{settings.AccountId}/users/clients?page={page}&per_page=100",
                    cancellationToken)
                .ConfigureAwait(false);

            if (result == null)
                throw new HttpRequestException("No response from FreshBooks");

            var response = JsonSerializer.Deserialize<GetClientsResponseDto>(result, JsonOptions.Default);
            // Throws when the document deserializes to null or when its Result is null, so the
            // loop below can use Result freely.
            if (response?.Response.Result == null)
                throw new HttpRequestException($"Could not get project data from {result}");

            foreach (var client in response.Response.Result.Clients)
            {
                yield return client;
            }

            page++;
            if (response.Response.Result.Pages != null)
                pages = response.Response.Result.Pages.Value;
        }
    }

    /// <summary>
    /// Uses the same page loop as GetProjectsAsync, but the URL is rebuilt on every iteration
    /// because the page is part of one interpolated string.
    /// </summary>
    public async IAsyncEnumerable<FreshBooksTimeEntryDto> GetTimeEntriesForRange(DateOnly from, DateOnly to,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var settings = _appSettings.GetSnapshot().GetFreshBooksSettings();
        if (settings == null)
        {
            _logger.LogInformation("Not getting time entries. Settings not set");
            yield break;
        }

        int? page = 1;
        int pages = 1;

        while (page <= pages)
        {
            // Both bounds are midnight at the start of the given day. Any cut-off within the "to"
            // day therefore depends on how the API applies started_to.
            string url = $"/timetracking/business/{settings.BusinessId}/time_entries" +
                         $"?started_from={from.ToDateTime(TimeOnly.MinValue):s}&started_to={to.ToDateTime(TimeOnly.MinValue):s}&page={page}&per_page=100";
            var result = await SendAsync(HttpMethod.Get, url, cancellationToken)
                .ConfigureAwait(false);

            if (result == null)
                throw new HttpRequestException("No response from FreshBooks");

            var getTimeEntriesResponse =
                JsonSerializer.Deserialize<GetTimeEntriesResponse>(result, JsonOptions.Default);
            if (getTimeEntriesResponse == null)
                throw new HttpRequestException($"Could not get time entries data from {result}");

            // A page with no entries list ends the whole enumeration, including any later pages
            // the previous Meta reported.
            if (getTimeEntriesResponse.TimeEntries == null)
                yield break;

            foreach (var project in getTimeEntriesResponse.TimeEntries)
            {
                // Only entries tied to a project reach the caller, so a page can yield fewer than
                // 100 items even when more pages follow.
                if (project.ProjectId == null)
                    continue; // Entry not related to a project

                yield return project;
            }

            page++;
            if (getTimeEntriesResponse.Meta.Pages != null)
                pages = getTimeEntriesResponse.Meta.Pages.Value;
        }
    }

    /// <summary>
    /// The same envelope type wraps the entry for the POST body and for reading the response. The
    /// return value is the entry as the API echoes it back. Null means settings were missing; HTTP
    /// or parse failures throw instead.
    /// </summary>
    public async Task<FreshBooksTimeEntryDto?> CreateTimeEntryAsync(FreshBooksTimeEntryDto timeEntry,
        CancellationToken cancellationToken)
    {
        var settings = _appSettings.GetSnapshot().GetFreshBooksSettings();
        if (settings == null)
        {
            _logger.LogInformation("Not getting time entries. Settings not set");
            return null;
        }

        string url = $"/timetracking/business/{settings.BusinessId}/time_entries";
        JsonContent content = JsonContent.Create(new CreateTimeEntryRequestAndResponse(timeEntry));

        var result = await SendAsync(HttpMethod.Post, url, cancellationToken, content: content)
            .ConfigureAwait(false);

        if (result == null)
            throw new HttpRequestException("No response from FreshBooks");

        var getTimeEntriesResponse =
            JsonSerializer.Deserialize<CreateTimeEntryRequestAndResponse>(result, JsonOptions.Default);
        if (getTimeEntriesResponse == null)
            throw new HttpRequestException($"Could not get project data from {content}");

        return getTimeEntriesResponse.TimeEntry;
    }

    /// <summary>
    /// Needs timeEntry.Id for the URL and sends the whole entry with PUT.
    /// </summary>
    public async Task<FreshBooksTimeEntryDto?> UpdateTimeEntryAsync(FreshBooksTimeEntryDto timeEntry,
        CancellationToken cancellationToken)
    {
        var settings = _appSettings.GetSnapshot().GetFreshBooksSettings();
        if (settings == null)
        {
            _logger.LogInformation("Not getting time entries. Settings not set");
            return null;
        }

        string url = $"/timetracking/business/{settings.BusinessId}/time_entries/{timeEntry.Id}";
        JsonContent content = JsonContent.Create(new CreateTimeEntryRequestAndResponse(timeEntry));

        var result = await SendAsync(HttpMethod.Put, url, cancellationToken, content: content)
            .ConfigureAwait(false);

        if (result == null)
            throw new HttpRequestException("No response from FreshBooks");

        var timeEntryResponse =
            JsonSerializer.Deserialize<CreateTimeEntryRequestAndResponse>(result, JsonOptions.Default);
        if (timeEntryResponse == null)
            throw new HttpRequestException($"Could not get project data from {content}");

        return timeEntryResponse.TimeEntry;
    }

    /// <summary>
    /// The response body is discarded. A failed status still throws from SendAsync, while missing
    /// settings only log and return normally.
    /// </summary>
    public async Task DeleteTimeEntryAsync(int timeEntryId, CancellationToken cancellationToken)
    {
        var settings = _appSettings.GetSnapshot().GetFreshBooksSettings();
        if (settings != null)
        {
            string url = $"/timetracking/business/{settings.BusinessId}/time_entries/{timeEntryId}";
            await SendAsync(HttpMethod.Delete, url, cancellationToken, accessToken: null, content: null)
                .ConfigureAwait(false);
        }
        else
        {
            _logger.LogInformation("Not getting time entries. Settings not set");
        }
    }

    /// <summary>
    /// Returns the raw response body for the caller to deserialize. It throws when no token is
    /// available or the status is not successful.
    /// </summary>
    private async Task<string?> SendAsync(
        HttpMethod method,
        string url,
        CancellationToken cancellationToken,
        string? accessToken = null,
        HttpContent? content = null)
    {
        // Runs on every request, even when an explicit access token is supplied.
        var credentials = await _serverAuthenticationService.EnsureAuthenticatedAsync().ConfigureAwait(false);

        // Only fails when both sources are absent; a supplied token alone is enough.
        if (credentials == null && accessToken == null)
            throw new Exception($"Credentials not set. Url: {url} Method: {method}");

        var request = new HttpRequestMessage(method, "https://api.freshbooks.com" + url);
        if (content != null)
            request.Content = content;

        // An explicit token wins over the stored credentials. The null-forgiving operator relies
        // on the check above, which guarantees credentials exist when accessToken is null.
        request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", accessToken ?? credentials!.AccessToken);

        // A client is created from the factory for each request and disposed when the method ends.
        using var client = _httpClientFactory.CreateClient();
        var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The notification is created before the body is read and the exception is thrown. The
        // admin sees the error even if the caller catches the exception.
        if (!response.IsSuccessStatusCode)
        {
            await CreateErrorNotification(response.StatusCode, cancellationToken).ConfigureAwait(false);
            string message = $"Error contacting FreshBooks. \nStatus Code: {response.StatusCode}.";
            string responseContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new Exception(message + " \nContent: " + responseContent);
        }

        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates at most one notification per status code, because the key embeds the numeric code
    /// (404 gives ".../404") and an existing key returns early. Repeated failures with the same
    /// code do not stack notifications.
    /// </summary>
    private async Task CreateErrorNotification(HttpStatusCode statusCode, CancellationToken cancellationToken)
    {
        string notificationKey = $"CyveTor/FreshBooks/{(int)statusCode}";
        if (await _notificationService.NotificationExistsAsync(notificationKey, cancellationToken).ConfigureAwait(false))
            return;
        // 401 uses its own message with no values. Every other code fills "[errorCode]" with the
        // enum name from ToString(), such as "NotFound" for 404, or with the number for codes that
        // have no name.
        if (statusCode == HttpStatusCode.Unauthorized)
            await _notificationService.CreateAsync(
                CreateNotification.System(key: notificationKey, type: NotificationType.Error,
                    url: "private/administration/connectionsConfiguration",
                    contentTranslationKey: "freshBooks.unauthorizedErrorNotification", translationValues: new Dictionary<string, string>()), cancellationToken).ConfigureAwait(false);
        else
            await _notificationService.CreateAsync(
                CreateNotification.System(key: notificationKey, type: NotificationType.Error,
                    url: "private/administration/connectionsConfiguration",
                    contentTranslationKey: "freshBooks.httpErrorNotification",
                    translationValues: new Dictionary<string, string>
                    {
                        { "[errorCode]", statusCode.ToString() }
                    }), cancellationToken).ConfigureAwait(false);
    }
}
