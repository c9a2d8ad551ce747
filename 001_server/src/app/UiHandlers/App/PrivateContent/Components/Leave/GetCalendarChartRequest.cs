/*
 * Builds the personal calendar chart by loading all leaves, keeping those that overlap a window
 * widened by six months on each side of the requested range and that the current user may view,
 * and choosing which users to list and in what order. Work-free and additional work days from the
 * settings snapshot are clipped to the same window. They feed both each leave's work-day count and
 * the per-day info array. One settings snapshot, taken at the start, supplies pinned items, the
 * visibility flag and both day maps, so every part reads the same settings.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Calendar.Models;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Users.Filtering;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Calendar;

public class GetCalendarChartRequestHandler(
    GlobalAppSettings appSettings,
    LeaveService leaveService,
    IUserDatabase userDatabase,
    IMultitenancySettings multitenancySettings,
    RangeServiceProvider rangeServiceProvider,
    IUserAccessor userAccessor,
    LeaveTypeDatabase leaveTypeDatabase,
    VisibleUsersChecker visibleUsersChecker,
    AuthorizationReader authorizationReader) : IRequestHandler<GetCalendarChartRequest, GetCalendarChartResponse>
{
    public async Task<GetCalendarChartResponse> Handle(GetCalendarChartRequest request, CancellationToken cancellationToken)
    {
        // Widening by six months each way means a one-month request returns about thirteen months
        // of leaves and day info.
        var fromDate = request.From.AddMonths(-6);
        var toDate = request.To.AddMonths(6);
        var snapshot = appSettings.GetSnapshot();
        var pinnedItems = snapshot.GetPinnedItems();
        bool usersCanSeeOtherUsersLeaves = snapshot.GetUsersCanSeeOtherUsersLeaves();
        // When users may see each other's leaves the set stays empty, and that empty set later
        // makes the user query fall back to loading every user.
        var usersVisibleToCurrentUser = usersCanSeeOtherUsersLeaves
            ? new HashSet<int>()
            : (await visibleUsersChecker
                .GetAllUsersVisibleToCurrentUserAsync(cancellationToken)
                .ConfigureAwait(false))
            .Select(u => u.UserId)
            .ToHashSet();
        var allLeaves = await leaveService.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var allowedOperationsByLeaveId = await leaveService
            .GetAllowedOperationsByLeaveIdAsync(allLeaves, cancellationToken).ConfigureAwait(false);
        // A leave is kept only if it ends on or after fromDate, starts on or before toDate, and
        // its allowed operations include View; a leave missing from the operations map is dropped.
        var leaves = allLeaves
            .Where(l => l.To >= fromDate &&
                        l.From <= toDate &&
                        (allowedOperationsByLeaveId.GetValueOrDefault(l.Id)?.Contains(LeaveOperation.View) ?? false))
            .ToArray();
        var userIdsWithLeave = leaves.Select(l => l.UserId).ToHashSet();
        // With multitenancy enabled only the current user is listed; otherwise a non-empty visible
        // set restricts the query and an empty one loads all users.
        var serverUsers = multitenancySettings.Enabled
            ? [userAccessor.User]
            : usersVisibleToCurrentUser.Any()
                ? await userDatabase.GetUsersAsync(cancellationToken, [.. usersVisibleToCurrentUser]).ConfigureAwait(false)
                : await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // Position is the index in the pinned list; a user pinned twice makes ToDictionary throw,
        // and null pinned items leave both this map and pinnedUserIds null.
        var positionByUserId = pinnedItems?.Select((i, index) => new {i.UserId, Position = index}).ToDictionary(x=>x.UserId, x=>(int?)x.Position);
        var pinnedUserIds = pinnedItems?.Select(i => i.UserId);
        // The current user is appended so they always count as editable, and Distinct removes the
        // duplicate when they were already returned.
        var usersCanBeEditedIds = (await authorizationReader
            .GetTargetUsersForOperationAsync(AuthorizationUser.Create(userAccessor.User), Operation.EditLeaves, serverUsers, cancellationToken).ConfigureAwait(false))
            .Select(u => u.UserId)
            .Append(userAccessor.User.UserId)
            .Distinct()
            .ToHashSet();
        // Users are filtered by archived state, pinned state and whether they have a visible
        // leave. They are ordered current user first, then pinned users by pin position (unpinned
        // ones default to int.MaxValue and sort after every pinned one), then editable before
        // non-editable, then by name.
        var calendarUsers = serverUsers
            .Select(u => new
            {
                User = u,
                Position = positionByUserId?.GetValueOrDefault(u.UserId),
                Archived = u.ActiveStatus == UserActiveStatus.Archived,
                CanBeEdited = usersCanBeEditedIds.Contains(u.UserId)
            })
            .Where(u => LeaveUserHelper.ShouldDisplayUser(u.Archived, u.Position.HasValue, userIdsWithLeave.Contains(u.User.UserId)))
            .OrderByDescending(u => u.User.UserId == userAccessor.User.UserId)
            .ThenBy(x => x.Position.GetValueOrDefault(int.MaxValue))
            .ThenByDescending(x => x.CanBeEdited)
            .ThenBy(x => x.User.Name)
            .Select(x => new CalendarChartUserModel(x.User.UserId, x.User.DisplayName,
                pinnedUserIds != null && pinnedUserIds.Contains(x.User.UserId), x.CanBeEdited))
            .ToArray();
        
        // Both day maps are clipped to the widened window so the counts and day infos use the same
        // range.
        var workFreeDays = snapshot
            .GetWorkFreeDays()
            .Where(d => d.Key >= fromDate && d.Key <= toDate)
            .ToDictionary();
        var additionalWorkDays = snapshot
            .GetAdditionalWorkDays()
            .Where(d => d.Key >= fromDate && d.Key <= toDate)
            .ToDictionary();
        
        var calendarLeaves = new List<CalendarChartLeaveModel>();
        foreach (var leave in leaves)
        {
            // One leave-type lookup is awaited per leave, in sequence.
            var leaveType = await leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken)
                .ConfigureAwait(false);
            // The work-day count uses the leave's From..To interval with the window's work-free
            // and additional day keys, and both key sets are rebuilt for every leave.
            calendarLeaves.Add(new CalendarChartLeaveModel(leave.Id, leave.UserId,
                CalendarLeaveTypeModel.CreateFromType(leaveType),
                leave.From,
                leave.To,
                leave.DayFractionType.ToDayFractionTypeModel(),
                Interval.Create(leave.From, leave.To).WorkDays(workFreeDays.Keys.ToHashSet(), additionalWorkDays.Keys.ToHashSet()),
                leave.ApproverId,
                leave.ApprovalStatus.ToLeaveApprovalStatusModel(), 
                leave.Timestamp.ToString()));
        }

        var rangeService = rangeServiceProvider.Create();
        
        return new(calendarLeaves.ToArray(),
            calendarUsers,
            CreateWithFromAndTo(rangeService, workFreeDays, additionalWorkDays, fromDate, toDate));
    }
    
    /// <summary>
    /// Produces one entry per day returned by GetAllDays for the window, combining the work-free
    /// and additional day lookups with the day's weekend flag.
    /// </summary>
    private static CalendarChartDayInfoModel[] CreateWithFromAndTo(RangeService rangeService, 
        IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays,
        DateOnly fromDate, DateOnly toDate)
    {
        var days = rangeService.GetAllDays(fromDate, toDate);
        
        return days.Select(d => new CalendarChartDayInfoModel(d, DayWorkTypeInfoViewModel.CreateFromModel(
                DayWorkTypeInfoModel.Create(d, workFreeDays, additionalWorkDays, d.IsWeekend()))))
            .ToArray();
    }
}
