namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// How much of a day a leave of the day fraction takes: a whole day or half of it.
/// </summary>
public static class DayFractionTypeExtensions
{
    public static decimal ToDayFractionValue(this DayFractionType dayFractionType) => dayFractionType == DayFractionType.HalfDay ? 0.5m : 1m;
}
