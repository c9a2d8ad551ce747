namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

/// <summary>
/// The user's work history over the last week or month, day by day.
/// </summary>
public record PersonalDashboardWorkHistoryModel(PersonalDashboardWorkHistoryPeriod Period, PersonalDashboardWorkHistoryDayModel[] Days);
