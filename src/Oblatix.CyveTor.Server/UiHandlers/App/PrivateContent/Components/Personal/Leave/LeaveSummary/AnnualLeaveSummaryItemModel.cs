using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave.LeaveSummary;

/// <summary>
/// A user's leave of the year: the work days by leave type, the annual leave left (where allowances are kept) and the
/// work days of leave in all.
/// </summary>
public record AnnualLeaveSummaryItemModel(LeaveUserModel User, LeaveDaysModel[] Leaves, AnnualLeaveRemainingModel? AnnualLeaveRemaining, decimal TotalDays);
