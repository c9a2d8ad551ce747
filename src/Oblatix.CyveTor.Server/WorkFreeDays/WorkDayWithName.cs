namespace Oblatix.CyveTor.Server.WorkFreeDays;

/// <summary>
/// A named day that is set apart from the usual week: a work-free day (a holiday) or an additional work day.
/// </summary>
public record WorkDayWithName(DateOnly Date, string Name);
