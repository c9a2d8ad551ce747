/*
 * Describes one row of the untagged time report details, keyed by a single date.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.UntaggedTime.Details;

/// <summary>
/// DayType and LeaveType reuse types from the dashboard and work-day namespaces imported above;
/// both durations are plain doubles, and no unit is stated here.
/// </summary>
public record UntaggedTimeReportDetailsRow(DateOnly Date, DayWorkTypeInfoViewModel DayType,
    LeaveTypeWithTranslatedName LeaveType, double DayDuration, double UntaggedTime);
