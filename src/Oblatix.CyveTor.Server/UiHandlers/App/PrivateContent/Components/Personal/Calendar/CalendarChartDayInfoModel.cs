using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Calendar;

/// <summary>
/// What kind of day a calendar date is.
/// </summary>
public record CalendarChartDayInfoModel(DateOnly Date, DayWorkTypeInfoViewModel DayType);
