/*
 * Converts work-day domain values into UI view models: day-type info becomes
 * DayWorkTypeInfoViewModel through the enum mapping below, and a named day becomes
 * WorkDayWithNameModel.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.WorkFreeDays;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

public record DayWorkTypeInfoViewModel(
	DayWorkTypeEnumModel Type,
	string Name
)
{
	public static DayWorkTypeInfoViewModel CreateFromModel(DayWorkTypeInfoModel model)
		=> new(
			model.Type.ToDayWorkTypeModel(),
			model.Name
		);
}

public static class DayWorkTypeUiHandlersExtensions
{
	/// <summary>
	/// Maps each of the three known DayWorkType values one to one; any other value throws
	/// ArgumentOutOfRangeException.
	/// </summary>
	public static DayWorkTypeEnumModel ToDayWorkTypeModel(this DayWorkType dayWorkType)
		=> dayWorkType switch
		{
			DayWorkType.WorkDay => DayWorkTypeEnumModel.WorkDay,
			DayWorkType.WorkFreeDay => DayWorkTypeEnumModel.WorkFreeDay,
			DayWorkType.Weekend => DayWorkTypeEnumModel.Weekend,
			_ => throw new ArgumentOutOfRangeException(nameof(dayWorkType), dayWorkType, null)
		};
}

public record WorkDayWithNameModel(
	DateOnly Date,
	string Name
)
{
	/// <summary>
	/// Null in gives null out, so callers can pass an optional day directly.
	/// </summary>
	public static WorkDayWithNameModel? Create(WorkDayWithName? workFreeDay)
		=> workFreeDay is not null
			? new WorkDayWithNameModel(
				workFreeDay.Date,
				workFreeDay.Name
			)
			: null;
}
