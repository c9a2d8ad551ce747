namespace Oblatix.CyveTor.Shared.DayStartShifting;

/// <summary>
/// How many hours after (or, negative, before) midnight a day starts, for work that goes on past midnight.
/// </summary>
public readonly record struct DayStartShift(sbyte Hours)
{
    public static implicit operator TimeSpan(DayStartShift shift) => TimeSpan.FromHours(shift.Hours);
}
