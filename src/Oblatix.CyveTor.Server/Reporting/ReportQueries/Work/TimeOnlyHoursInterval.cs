namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;

/// <summary>
/// The hours of the day that a work report counts, From (included) to To (excluded; midnight: to the day's end).
/// </summary>
public record TimeOnlyHoursInterval(TimeOnly From, TimeOnly To)
{
    public static readonly TimeOnlyHoursInterval WholeDay = new(TimeOnly.MinValue, TimeOnly.MinValue);
}
