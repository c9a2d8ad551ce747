namespace CyveTor.GoogleCalendar;

/// <summary>
/// A Google Calendar event, in the server's local time (an all-day event from midnight to midnight).
/// </summary>
public record CalendarEvent(string Id, string? Summary, string? Description, DateTimeOffset StartTime, DateTimeOffset EndTime);
