namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

/// <summary>
/// Which parts of the personal dashboard are shown besides today's work.
/// </summary>
public record PersonalDashboardSettingsModel(bool ShowMonthlyComparison, bool ShowUntaggedTime, bool ShowWorkHistory);
