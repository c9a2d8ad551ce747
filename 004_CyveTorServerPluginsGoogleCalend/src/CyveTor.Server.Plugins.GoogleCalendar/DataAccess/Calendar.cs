/*
 * Carries the id, summary, background color and description of one listed calendar.
 */
namespace CyveTor.Server.Plugins.GoogleCalendar.DataAccess;

public record Calendar(string Id, string Summary, string BackgroundColor, string Description);
