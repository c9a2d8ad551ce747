/*
 * Marks whether leave covers a full day or half a day.
 */
namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public enum DayFractionType
{
    FullDay,
    HalfDay
}
