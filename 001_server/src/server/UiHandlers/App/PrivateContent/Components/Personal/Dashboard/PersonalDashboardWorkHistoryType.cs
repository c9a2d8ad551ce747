/*
 * Mirrors PersonalReportWorkHistoryType in member order, so values zero to five line up.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public enum PersonalDashboardWorkHistoryType
{
    ExpectedWorktimeAchieved,
    ExpectedWorktimeNotAchieved,
    Unknown,
    Leave,
    NotInsideFirstActiveTime,
    NoStatus
}
