using System.Drawing;

namespace CyveTor.GoogleCalendar;

/// <summary>
/// The events of one Google calendar in a time range, with the calendar's name and color.
/// </summary>
public record CalendarEventGroup(string Id, string Title, Color Color, CalendarEvent[] CalendarEvents);
