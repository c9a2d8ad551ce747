namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

/// <summary>
/// A year's annual leave allowance, the days taken and the days left, as the UI shows them.
/// </summary>
public record AnnualLeaveRemainingModel(int Year, decimal AllowedDays, decimal UsedDays, decimal RemainingDays)
{
    public static AnnualLeaveRemainingModel? Create(YearAnnualLeaveRemaining? remaining) =>
        remaining == null ? null : new(remaining.Year, remaining.AllowedDays, remaining.UsedDays, remaining.RemainingDays);
}
