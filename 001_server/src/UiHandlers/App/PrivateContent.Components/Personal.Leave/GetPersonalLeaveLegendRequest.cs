/*
 * Handles the authenticated request for the current user's leave legend for one year. The year
 * bounds run from 1 January to 31 December, and Year 0 stands for the current year taken from the
 * time provider. Leaves with users are grouped by leave type into working-day totals, and the
 * range service counts weekend and work-free days within the bounds. The annual leave remainder is
 * computed only when the allowance setting is on.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

/// <summary>
/// Year 0 selects the current year for the date bounds.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetPersonalLeaveLegendRequest(int Year) : IRequest<GetPersonalLeaveLegendResponse>
{
}

/// <summary>
/// AnnualLeaveRemaining is null whenever the annual leave allowance setting is disabled.
/// </summary>
public record GetPersonalLeaveLegendResponse(LeaveDaysModel[] LeaveTypes,
                                             int WeekendsCount,
                                             int WorkFreeDaysCount,
                                             AnnualLeaveRemainingModel? AnnualLeaveRemaining)
{
}

public class GetPersonalLeaveLegendRequestHandler(LeaveService leaveService,
                                                  LeaveTypeDatabase leaveTypeDatabase,
                                                  AnnualLeaveReader annualLeaveReader,
                                                  RangeServiceProvider rangeServiceProvider,
                                                  GlobalAppSettings globalAppSettings,
                                                  IUserAccessor userAccessor,
                                                  TimeProvider timeProvider)
    : IRequestHandler<GetPersonalLeaveLegendRequest, GetPersonalLeaveLegendResponse>
{
    public async Task<GetPersonalLeaveLegendResponse> Handle(GetPersonalLeaveLegendRequest request,
                                                             CancellationToken cancellationToken)
    {
        var timeNow = timeProvider.GetUtcDateTimeNow().Year;
        // For Year 0, 1 January and 31 December of the current year are used. These bounds feed
        // the leave query and both day counts below.
        var from = new DateOnly(request.Year == 0 ? timeNow : request.Year, 1, 1);
        var to = new DateOnly(request.Year == 0 ? timeNow : request.Year, 12, 31);
        // This query is limited to the current user and is used only for the annual leave
        // remainder, where it is filtered to the annual leave type.
        var allLeaves = await leaveService.GetAsync(new LeaveQuery([userAccessor.User.UserId], from, to, false),
                                                    CancellationToken.None)
                                          .ConfigureAwait(false);
        var leaves = await leaveService.GetWithUserAsync(request.Year, true, cancellationToken)
                                       .ConfigureAwait(false);
        var rangeService = rangeServiceProvider.Create();

        var annualLeaveType = await leaveTypeDatabase.GetAnnualLeaveType(cancellationToken)
                                                     .ConfigureAwait(false);
        AnnualLeaveRemaining? annualLeaveRemaining = null;
        // The annual leave type is fetched regardless of the setting, but it is only read when the
        // allowance is enabled.
        if (globalAppSettings.GetSnapshot().GetAnnualLeaveAllowanceEnabled())
        {
            // SingleAsync expects exactly one result, matching the single user id passed, and
            // throws if the reader yields none or more than one. No leave intervals are supplied.
            annualLeaveRemaining = await annualLeaveReader.GetAnnualLeaveRemainingAsync(request.Year,
                                                                                        request.Year,
                                                                                        [userAccessor.User.UserId],
                                                                                        allLeaves.Where(x => x.LeaveTypeId ==
                                                                                                         annualLeaveType.Id),
                                                                                        Array.Empty<UserLeaveInterval>(),
                                                                                        CancellationToken.None).SingleAsync(cancellationToken).ConfigureAwait(false);
        }

        // Working days are summed per leave type, so two leaves of the same type with 3 and 2
        // working days give one entry of 5.
        return new GetPersonalLeaveLegendResponse(leaves.GroupBy(x => x.LeaveType)
                                                        .Select(g => new LeaveDaysModel(LeaveTypeModel.Create(g.Key), g.Sum(l => l.NoOfWorkingDays)))
                                                        .ToArray(),
                                                  rangeService.GetWeekendDays(from, to).Length,
                                                  rangeService.GetWorkFreeDays(from, to, true).Length,
                                                  annualLeaveRemaining == null ? null : AnnualLeaveRemainingModel.Create(YearAnnualLeaveRemaining.Create(annualLeaveRemaining)));
    }
}
