// Stand-in for Google.Apis.Calendar.v3.Data (the Google Calendar API v3 data), which is not on the NuGet registry:
// the fields of the calendar list, events and colors that the Google Calendar plugin reads, as the API names them.
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data;

/// <summary>
/// A page of the user's calendar list.
/// </summary>
public class CalendarList
{
    [JsonProperty("items")] public virtual IList<CalendarListEntry>? Items { get; set; }
    [JsonProperty("nextPageToken")] public virtual string? NextPageToken { get; set; }
}

/// <summary>
/// A calendar of the user's calendar list.
/// </summary>
public class CalendarListEntry
{
    [JsonProperty("id")] public virtual string Id { get; set; } = "";
    [JsonProperty("summary")] public virtual string? Summary { get; set; }
    [JsonProperty("description")] public virtual string? Description { get; set; }
    [JsonProperty("backgroundColor")] public virtual string? BackgroundColor { get; set; }
    [JsonProperty("colorId")] public virtual string? ColorId { get; set; }
}

/// <summary>
/// A page of a calendar's events.
/// </summary>
public class Events
{
    [JsonProperty("items")] public virtual IList<Event>? Items { get; set; }
    [JsonProperty("nextPageToken")] public virtual string? NextPageToken { get; set; }
}

/// <summary>
/// A calendar event.
/// </summary>
public class Event
{
    [JsonProperty("id")] public virtual string Id { get; set; } = "";
    [JsonProperty("status")] public virtual string? Status { get; set; }
    [JsonProperty("summary")] public virtual string? Summary { get; set; }
    [JsonProperty("description")] public virtual string? Description { get; set; }
    [JsonProperty("start")] public virtual EventDateTime? Start { get; set; }
    [JsonProperty("end")] public virtual EventDateTime? End { get; set; }
}

/// <summary>
/// When an event starts or ends: a time with its offset, or a date for an all-day event.
/// </summary>
public class EventDateTime
{
    [JsonProperty("date")] public virtual string? Date { get; set; }
    [JsonProperty("dateTime")] public virtual string? DateTimeRaw { get; set; }
    [JsonProperty("timeZone")] public virtual string? TimeZone { get; set; }

    [JsonIgnore]
    public virtual DateTimeOffset? DateTimeDateTimeOffset => DateTimeRaw is null ? null : DateTimeOffset.Parse(DateTimeRaw, System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// The color palettes: color ids of calendars and of events.
/// </summary>
public class Colors
{
    [JsonProperty("calendar")] public virtual IDictionary<string, ColorDefinition>? Calendar { get; set; }
    [JsonProperty("event")] public virtual IDictionary<string, ColorDefinition>? Event { get; set; }
}

/// <summary>
/// A palette color: background and foreground, as #rrggbb.
/// </summary>
public class ColorDefinition
{
    [JsonProperty("background")] public virtual string? Background { get; set; }
    [JsonProperty("foreground")] public virtual string? Foreground { get; set; }
}
