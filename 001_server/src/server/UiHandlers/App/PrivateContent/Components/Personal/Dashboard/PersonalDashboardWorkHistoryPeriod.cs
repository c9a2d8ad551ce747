/*
 * Mirrors PersonalReportWorkHistoryPeriodEnum: Week is zero, Month is one.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public enum PersonalDashboardWorkHistoryPeriod
{
    Week,
    Month
}
