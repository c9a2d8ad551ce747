using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

/// <summary>
/// The user's work of the day: what kind of day it is, when work started and ended, the active time and the leave
/// taken that day, if any.
/// </summary>
public record PersonalDashboardTodayModel(DateOnly Date, DayWorkTypeInfoViewModel DayType, DateTimeSeconds? StartTime, DateTimeSeconds? EndTime,
    TimeSpanSeconds ActiveTime, LeaveTypeWithTranslatedName? Leave);
