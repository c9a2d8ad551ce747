/*
 * Response for the personal day work summary dashboard: four sections that may each be null, plus
 * settings that are always present. The shared Empty value stands for a result with no sections at
 * all.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record GetPersonalDayWorkSummaryDashboardResponse(
	PersonalDashboardTodayModel? TodayData,
	PersonalDashboardDayWorkSummaryMonthlyComparisonModel? MonthlyComparisonData,
	PersonalDashboardUntaggedTimeModel? UntaggedTimeData,
	PersonalDashboardWorkHistoryModel? WorkHistoryData,
	PersonalDashboardSettingsModel Settings
)
{
	/// <summary>
	/// One instance shared by every caller: all four sections are null and the settings model gets
	/// three false flags.
	/// </summary>
	public static GetPersonalDayWorkSummaryDashboardResponse Empty = new(
		null,
		null,
		null,
		null,
		new PersonalDashboardSettingsModel(false, false, false)
	);
}
