using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.WorkFreeDays;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

/// <summary>
/// One day of a user's leave, with what kind of day it is.
/// </summary>
public record LeavesByDate(int LeaveId, DateOnly Date, DayWorkTypeInfoModel DayType, LegacyLeaveType Type, LeaveApprovalStatus? LeaveApproved,
    DayFractionType DayFractionType, string DisplayName)
{
    /// <summary>
    /// The days of the leave from <paramref name="fromDate"/> to <paramref name="toDate"/>.
    /// </summary>
    public static IEnumerable<LeavesByDate> CreateFromResult(LeaveWithUser leave, RangeService rangeService, DateOnly fromDate, DateOnly toDate,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays, IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays) =>
        rangeService.GetAllDays(leave.From > fromDate ? leave.From : fromDate, leave.To < toDate ? leave.To : toDate)
            .Select(date => new LeavesByDate(leave.Id, date, DayWorkTypeInfoModel.Create(date, workFreeDays, additionalWorkDays, date.IsWeekend()),
                leave.LeaveType, leave.Approved, leave.DayFractionType, leave.User.DisplayName));
}
