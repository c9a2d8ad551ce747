using Oblatix.CyveTor.Server.LeaveOfAbsence;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Calendar;

/// <summary>
/// A leave type in the calendar: its name, or the translation key it is named by, and its color.
/// </summary>
public record CalendarLeaveTypeModel(int Id, string Name, string? NameTranslationKey, string Color, string? SpecialType)
{
    public static CalendarLeaveTypeModel? CreateFromType(LeaveType? leaveType) =>
        leaveType == null
            ? null
            : new(leaveType.Id, leaveType.Name, leaveType.NameTranslationKey, leaveType.Color, leaveType.SpecialType?.ToString());
}
