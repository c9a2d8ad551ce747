/*
 * Builds the personal leave chart response for a date range by expanding each leave into per-date
 * entries through LeavesByDate.CreateFromResult. That call also receives the range service, the
 * bounds, and the work-free and additional work day maps. The flattened entries are grouped twice:
 * by date to produce one chart item per day, and by leave type to produce the legend with its day
 * counts. Within a day, GetLeaveTypesWithUsers splits the entries by leave type name and collects
 * the display names for each.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Server.WorkFreeDays;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

public static class GetPersonalLeaveChartResponseFactory
{
    public static GetPersonalLeaveChartResponse Create(
        LeaveWithUser[] leaves,
        RangeService rangeService,
        DateOnly fromDate,
        DateOnly toDate,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays)
    {
        // The expansion is materialised once so both groupings below enumerate the same entries
        // instead of re-running it.
        var convertedLeaves = leaves
            .SelectMany(x => LeavesByDate.CreateFromResult(x, rangeService, fromDate, toDate, workFreeDays, additionalWorkDays))
            .ToArray();

        var leavesByDates = convertedLeaves
            .GroupBy(x => x.Date)
            .ToArray();

        var leavesByTypes = convertedLeaves
            .GroupBy(x => x.Type)
            .ToArray();

        var models = new List<LeaveChartModelItem>();
        // GroupBy keeps the order in which each date first appears, so the models follow the order
        // of convertedLeaves rather than a sorted date order.
        foreach (var leave in leavesByDates)
        {
            // Day type and approval status come only from the first entry of the day, and a null
            // LeaveApproved stays null in the model.
            var first = leave.First();
            models.Add(new LeaveChartModelItem(first.Date,
                                               new DayWorkTypeInfoViewModel(first.DayType.Type.ToDayWorkTypeModel(),
                                                                            first.DayType.Name),
                                               GetLeaveTypesWithUsers(leave.GroupBy(x => x.Type.Name)),
                                               first.LeaveApproved?.ToLeaveApprovalStatusModel()));
        }

        // Each legend item counts every entry of its type, then splits that total by day type. For
        // example, five entries falling on three work days and two weekends give 5, 3, 2 and 0.
        var legend = leavesByTypes.Select(type => new LeaveChartHeaderItem(new LeaveChartLeaveTypeModel(type.Key.Id,
                                                                                                        type.Key.Name,
                                                                                                        type.Key.Color,
                                                                                                        type.Key.SpecialType,
                                                                                                        type.Key.IsEditable),
                                                                           type.Count(),
                                                                           type.Count(x => x.DayType.Type == DayWorkType.WorkDay),
                                                                           type.Count(x => x.DayType.Type == DayWorkType.Weekend),
                                                                           type.Count(x => x.DayType.Type == DayWorkType.WorkFreeDay)))
                                  .ToArray();
        return new GetPersonalLeaveChartResponse(legend, models.ToArray());
    }

    private static PersonalLeaveChartLeaveTypeWithUsernames[] GetLeaveTypesWithUsers(
        IEnumerable<IGrouping<string, LeavesByDate>> types)
    {
        var list = new List<PersonalLeaveChartLeaveTypeWithUsernames>();
        foreach (var type in types)
        {
            // Type, day fraction and LeaveId are taken from the first entry in the name group, so
            // the other entries with that name contribute only their display names.
            var one = type.First();
            list.Add(new PersonalLeaveChartLeaveTypeWithUsernames(new LeaveChartLeaveTypeModel(one.Type.Id,
                                                                                               one.Type.Name,
                                                                                               one.Type.Color,
                                                                                               one.Type.SpecialType,
                                                                                               one.Type.IsEditable),
                                                                  one.DayFractionType.ToDayFractionTypeModel(),
                                                                  type.Where(x => x.Type.Color == one.Type.Color)
                                                                      .Select(x => x.DisplayName)
                                                                      .ToArray(),
                                                                  one.LeaveId));
        }

        return list.ToArray();
    }
}
