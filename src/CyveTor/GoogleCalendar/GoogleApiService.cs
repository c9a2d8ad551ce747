/*
 * Reads calendars, the color palette and events from Google Calendar and turns the events into one
 * CalendarEventGroup per requested calendar id. Each list call reuses one request object and feeds
 * the returned page token back into it until no token comes back, adding every page's items to one
 * list. For events, each calendar's list entry is fetched first to pick its color: the entry's own
 * background color, or else the palette entry named by its ColorId, which GetColorsAsync supplies.
 * Each event's start and end become DateTimeOffset values in local time.
 */
using System.Drawing;
using System.Globalization;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace CyveTor.GoogleCalendar;

/// <summary>
/// Reads the Google Calendar API: the user's calendars, the color palette and the events of calendars (recurring
/// events expanded, cancelled ones left out), following all result pages.
/// </summary>
public static class GoogleApiService
{
    /// <summary>
    /// A page whose Items is null counts as empty. Setting the next-page token on the same request
    /// makes the following ExecuteAsync fetch the next page, and a null token ends the loop.
    /// </summary>
    public static async Task<CalendarList> GetCalendarListAsync(CalendarService service)
    {
        var items = new List<CalendarListEntry>();
        var request = service.CalendarList.List();
        do
        {
            var page = await request.ExecuteAsync().ConfigureAwait(false);
            items.AddRange(page.Items ?? []);
            request.PageToken = page.NextPageToken;
        } while (request.PageToken != null);
        return new CalendarList { Items = items };
    }

    /// <summary>
    /// The calendar colors by color id.
    /// </summary>
    public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service) =>
        (await service.Colors.Get().ExecuteAsync().ConfigureAwait(false)).Calendar ?? new Dictionary<string, ColorDefinition>();

    /// <summary>
    /// Calendars are read one after another. A failing API call for any calendar propagates, so the
    /// method returns no groups at all. If calendarColors is null, a calendar that has only a
    /// ColorId shows in gray.
    /// </summary>
    public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to,
        string[] calendarIds, IDictionary<string, ColorDefinition>? calendarColors)
    {
        var groups = new List<CalendarEventGroup>();
        foreach (var calendarId in calendarIds)
        {
            var calendar = await service.CalendarList.Get(calendarId).ExecuteAsync().ConfigureAwait(false);
            // An entry's own background hex wins. Without one, a ColorId found in the palette
            // takes that palette entry's background. With neither, color stays null and the group
            // gets Color.Gray below.
            var color = calendar.BackgroundColor
                ?? (calendar.ColorId != null && calendarColors != null && calendarColors.TryGetValue(calendar.ColorId, out var paletteColor) ? paletteColor.Background : null);

            var events = new List<CalendarEvent>();
            var request = service.Events.List(calendarId);
            // Wrapping a DateTime takes its Kind into account: a Utc value gets offset zero, while
            // a Local or Unspecified value gets the machine's local offset.
            request.TimeMinDateTimeOffset = new DateTimeOffset(from);
            request.TimeMaxDateTimeOffset = new DateTimeOffset(to);
            // Recurring events are expanded into single instances, and the API allows ordering by
            // start time only when that expansion is on.
            request.SingleEvents = true;
            request.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;
            do
            {
                var page = await request.ExecuteAsync().ConfigureAwait(false);
                // Cancelled instances and events lacking a start or end are dropped here, which is
                // what makes the null-forgiving operators in the Select hold.
                events.AddRange((page.Items ?? [])
                    .Where(e => e.Status != "cancelled" && e.Start != null && e.End != null)
                    .Select(e => new CalendarEvent(e.Id, e.Summary, e.Description, ToLocalTime(e.Start!), ToLocalTime(e.End!))));
                request.PageToken = page.NextPageToken;
            } while (request.PageToken != null);

            // The summary falls back to the calendar id. The hex string is parsed by
            // ColorTranslator.FromHtml, so a malformed value would throw here.
            groups.Add(new CalendarEventGroup(calendarId, calendar.Summary ?? calendarId,
                color != null ? ColorTranslator.FromHtml(color) : Color.Gray, events.ToArray()));
        }
        return groups.ToArray();
    }

    /// <summary>
    /// Timed events are converted to the local offset. All-day events carry only a yyyy-MM-dd date,
    /// which parses as midnight with Unspecified kind and so also gets the local offset.
    /// </summary>
    private static DateTimeOffset ToLocalTime(EventDateTime time) =>
        time.DateTimeDateTimeOffset?.ToLocalTime()
        ?? new DateTimeOffset(DateTime.ParseExact(time.Date!, "yyyy-MM-dd", CultureInfo.InvariantCulture));
}
