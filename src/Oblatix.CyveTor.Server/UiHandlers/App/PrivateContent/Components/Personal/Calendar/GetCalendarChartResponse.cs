namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Calendar;

/// <summary>
/// The leave calendar: the leaves the current user may see, the users shown and the kind of each day.
/// </summary>
public record GetCalendarChartResponse(CalendarChartLeaveModel[] Leaves, CalendarChartUserModel[] Users, CalendarChartDayInfoModel[] Days);
