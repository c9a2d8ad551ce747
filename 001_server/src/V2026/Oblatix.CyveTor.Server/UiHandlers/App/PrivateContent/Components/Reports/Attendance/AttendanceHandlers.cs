/*
 * Declares the contracts for an attendance report sent through the mediator, where the request is
 * answered with per-group items and a header, plus a legend record and an Autofac module that
 * registers the attendance service.
 */
using Oblatix.CyveTor.Server.Ui;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using System;
using Autofac;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;

/// <summary>
/// Only authenticated callers may send this; DaysOfWeek and HoursOfDay arrive as plain strings.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetAttendanceReportsRequest(
        DateOnly From,
        DateOnly To,
        int? TeamId,
        string[]? UserIds,
        int? GroupBy,
        string DaysOfWeek,
        string HoursOfDay
    ) : IRequest<GetAttendanceReportResponse>;

public record GetAttendanceReportResponse(
        AttendanceReportItemModel[] Items,
        AttendanceReportHeaderModel Header
    );

/// <summary>
/// Each item holds one group's day counts.
/// </summary>
public record AttendanceReportItemModel(
        string? GroupId,
        string? GroupName,

        int ActiveWorkdayCount,
        int AbsentWorkdayCount,

        int ActiveWorkFreeDayCount,
        int LeaveWorkdaysCount,
        int TotalWorkdayCount
    );

public record AttendanceLegend(
        LeaveByTypeTotalWorkDays[]? Types,
        int ActiveDaysCount,
        int AbsentDaysCount,
        int WeekendsCount,
        int WorkFreeDaysCount,
        YearAnnualLeaveRemaining AnnualLeaveRemaining
    );

public class AttendanceModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // SingleInstance gives one shared AttendanceService per container, so any state it keeps
        // is shared by all requests.
        builder.RegisterType<AttendanceService>().SingleInstance();
    }
}
