using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

/// <summary>
/// The user's average active time per work day this month so far and in the month before.
/// </summary>
public record PersonalDashboardDayWorkSummaryMonthlyComparisonModel(TimeSpanSeconds CurrentMonthAverageActiveTime,
    TimeSpanSeconds PreviousMonthAverageActiveTime);
