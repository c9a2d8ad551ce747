using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

/// <summary>
/// A day of the user's work history: how the day went and the work time.
/// </summary>
public record PersonalDashboardWorkHistoryDayModel(DateOnly Date, PersonalDashboardWorkHistoryType Type, TimeSpanSeconds WorkTime);
