/*
 * Calls Zoom's REST API v2 for the server account. Each request targets the v2 base URL, gets a
 * Bearer access token from ServerAuthenticationService, and has its JSON body read as a
 * ZoomMeetingResponse. Only the scheduled-meetings listing is exposed.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using CyveTor.Server.Plugins.Zoom.Authentication;

namespace CyveTor.Server.Plugins.Zoom.DataAccess;

public class DataAccessApi
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ServerAuthenticationService _serverAuthenticationService;

    public DataAccessApi(IHttpClientFactory httpClientFactory, ServerAuthenticationService serverAuthenticationService)
    {
        _httpClientFactory = httpClientFactory;
        _serverAuthenticationService = serverAuthenticationService;
    }

    public Task<ZoomMeetingResponse> DoGetScheduledMeetingsAsync(int page)
    {
        // The page number is passed through unchanged; DataProvider starts at 1.
        return SendAsync(HttpMethod.Get, $"users/me/meetings?type=scheduled&page_number={page}");
    }

    private async Task<ZoomMeetingResponse> SendAsync(HttpMethod method, string url)
    {
        var request = new HttpRequestMessage(method, "https://api.zoom.us/v2/" + url);
        
        // Credentials are obtained anew for every request before it is sent.
        var credentials = await _serverAuthenticationService.EnsureAuthenticatedAsync().ConfigureAwait(false);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.AccessToken);
        
        using var httpClient = _httpClientFactory.CreateClient();
        var response = await httpClient.SendAsync(request).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var statusCode = response.StatusCode;
            var content = await response.Content.ReadAsStringAsync();
            // Any non-success status throws a plain Exception whose message holds the status code
            // and the raw body.
            throw new Exception($"Could not fetch items. \nStatus Code: {statusCode}. \nContent: {content}");
        }
        
        return await response.Content.ReadFromJsonAsync<ZoomMeetingResponse>().ConfigureAwait(false);
    }
}
