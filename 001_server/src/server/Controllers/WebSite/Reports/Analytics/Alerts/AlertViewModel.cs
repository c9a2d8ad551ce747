/*
 * Wraps one alert type's groups for display, sorted so the group with the most alerts comes first.
 * The factory methods fix the numeric codes: 1 expected duration, 2 late arrival, 3 early leave, 4
 * absent workdays. An empty alert has null groups.
 */
using System.Linq;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Alerts;

public class AlertViewModel
{
    public AlertViewModel(int alertType, AlertGroupViewModel[]? groups)
    {
        AlertType = alertType;
        // Null groups stay null. The sort is stable, so groups with equal counts keep their input
        // order.
        Groups = groups?.OrderByDescending(x => x.Alerts.Length).ToArray();
    }

    public int AlertType { get; set; }
    public AlertGroupViewModel[]? Groups { get; set; }

    public static AlertViewModel CreateEmptyAlert(int alertType) => new(alertType, null);
    public static AlertViewModel CreateEarlyLeaveAlert(AlertGroupViewModel[] groups) => new(3, groups);
    public static AlertViewModel CreateLateArrivalAlert(AlertGroupViewModel[] groups) => new(2, groups);
    public static AlertViewModel CreateExpectedDurationAlert(AlertGroupViewModel[] groups) => new(1, groups);
    public static AlertViewModel CreateAbsentWorkdaysAlert(AlertGroupViewModel[] groups) => new(4, groups);
}
