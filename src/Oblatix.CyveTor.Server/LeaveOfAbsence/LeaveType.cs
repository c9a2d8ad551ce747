namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// A kind of leave users can take. Built-in types (<see cref="SpecialType"/> set) may be named by a translation key and
/// cannot be edited.
/// </summary>
public record LeaveType(int Id, string Name, string? NameTranslationKey, string Color, SpecialLeaveType? SpecialType);
