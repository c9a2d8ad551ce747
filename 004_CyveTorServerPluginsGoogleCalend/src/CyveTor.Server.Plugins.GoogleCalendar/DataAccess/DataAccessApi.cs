/*
 * Wraps Google Calendar API calls made with server credentials. Each public method first gets an
 * access token from ServerAuthenticationService, then builds a short-lived CalendarService
 * authenticated with that token and disposes it after the call. Calendar color definitions are
 * fetched on the first event request and kept for later ones, and event fetching is handed to
 * GoogleApiService along with those colors.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using IHttpClientFactory = Google.Apis.Http.IHttpClientFactory;
using CyveTor.GoogleCalendar;
using CyveTor.Server.Plugins.GoogleCalendar.Authentication;

namespace CyveTor.Server.Plugins.GoogleCalendar.DataAccess;

public class DataAccessApi(
	ServerAuthenticationService serverAuthenticationService,
	IHttpClientFactory? httpClientFactory = null)
{
	private readonly ServerAuthenticationService _serverAuthenticationService = serverAuthenticationService;
	private readonly IHttpClientFactory? _httpClientFactory = httpClientFactory;
	/// <summary>
	/// Null until the first GetCalendarEventsAsync call loads it, and never reset after that.
	/// </summary>
	private IDictionary<string, ColorDefinition>? _calendarColors;

	public async Task<CalendarEventGroup[]> GetCalendarEventsAsync(DateTime from, DateTime to, string[] calendarIds)
	{
		var credentials = await _serverAuthenticationService.EnsureAuthenticatedAsync().ConfigureAwait(false);
		if (_calendarColors == null)
		{
			await GetColors(credentials.AccessToken);
		}

		using var service = GetCalendarService(credentials.AccessToken);
		return await GoogleApiService.GetCalendarEventsAsync(service, from, to, calendarIds, _calendarColors)
			.ConfigureAwait(false);
	}

	public async Task<Calendar[]> GetCalendarList()
	{
		var credentials = await _serverAuthenticationService.EnsureAuthenticatedAsync().ConfigureAwait(false);
		using var service = GetCalendarService(credentials.AccessToken);
		var result = await GoogleApiService.GetCalendarListAsync(service);
		// Keeps only the id, summary, background color and description of each listed calendar.
		return result.Items.Select(i => new Calendar(i.Id, i.Summary, i.BackgroundColor, i.Description)).ToArray();
	}

	private async Task GetColors(string accessToken)
	{
		using var service = GetCalendarService(accessToken);
		_calendarColors = await GoogleApiService.GetColorsAsync(service);
	}

	private CalendarService GetCalendarService(string accessToken)
	{
		return new CalendarService(new BaseClientService.Initializer
		{
			HttpClientInitializer = GoogleCredential.FromAccessToken(accessToken),
			HttpClientFactory = _httpClientFactory,
			ApplicationName = "CyveTor Web"
		});
	}
}
