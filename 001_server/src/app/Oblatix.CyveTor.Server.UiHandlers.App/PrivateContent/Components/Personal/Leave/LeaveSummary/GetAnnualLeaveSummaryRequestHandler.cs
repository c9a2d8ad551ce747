/*
 * Builds a per-user summary of leave in one calendar year for callers authorized to approve leave.
 * It narrows all users to those the caller may see and fetches their leave for the year. It then
 * groups that leave by user and by leave type and sums work days per type. When the annual leave
 * allowance setting is on, it attaches each user's remaining allowance. Users are filtered for
 * display by archived status and whether they have leave before the response items are built.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave.LeaveSummary;

public class GetAnnualLeaveSummaryRequestHandler(
	LeaveService leaveService,
	LeaveTypeDatabase leaveTypeDatabase,
	AnnualLeaveReader annualLeaveReader,
	RangeServiceProvider rangeServiceProvider,
	GlobalAppSettings globalAppSettings,
	IUserAccessor userAccessor,
	IUserDatabase userDatabase,
	IAuthorizationTokenAccessor authorizationTokenAccessor,
	AuthorizationReader authorizationReader,
	IMultitenancySettings multitenancySettings,
	ITenantAccessor tenantAccessor,
	TimeProvider timeProvider) : IRequestHandler<GetAnnualLeaveSummaryRequest, GetAnnualLeaveSummaryResponse>
{
	public async Task<GetAnnualLeaveSummaryResponse> Handle(GetAnnualLeaveSummaryRequest request, CancellationToken cancellationToken)
	{
		// The LeaveApprove check runs before any data is read.
		await authorizationReader.AssertAuthorizedAsync(authorizationTokenAccessor.Token, null, Operation.LeaveApprove, cancellationToken).ConfigureAwait(false);

		var yearNow = timeProvider.GetUtcDateTimeNow().Year;

		// A Year of 0 means the current UTC year, so Year 0 and Year 2023 both yield a range from
		// 1 January to 31 December of the chosen year.
		var from = new DateOnly(request.Year == 0 ? yearNow : request.Year, 1, 1);
		var to = new DateOnly(request.Year == 0 ? yearNow : request.Year, 12, 31);

		var users = await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
		// With multitenancy on, the list is cut to the user whose id matches the tenant's UserId.
		// Otherwise it is narrowed to users the current user may approve leave for.
		if (multitenancySettings.Enabled)
		{
			users = users.Where(u => u.UserId == tenantAccessor.Tenant.UserId).ToArray();
		}
		else
		{
			users = await authorizationReader.GetTargetUsersForOperationAsync(
				AuthorizationUser.Create(userAccessor.User),
				Operation.LeaveApprove,
				users,
				cancellationToken).ConfigureAwait(false);
		}

		var leaves = await leaveService
			.GetAsync(new LeaveQuery(
					users.Select(u => u.UserId).ToArray(),
					from,
					to,
					false),
				cancellationToken)
			.ConfigureAwait(false);

		var leavesWithUser = await leaveService
			.GetWithUserAsync(leaves, cancellationToken)
			.ConfigureAwait(false);

		// Keying by user id lets GetValueOrDefault return null for users with no leave, which
		// feeds hasLeave below.
		var leavesByUserIds = leavesWithUser
			.GroupBy(l => l.User.UserId)
			.ToDictionary(g => g.Key, g => g.ToArray());

		var rangeService = rangeServiceProvider.Create();

		var annualLeaveType = await leaveTypeDatabase.GetAnnualLeaveType(cancellationToken)
			.ConfigureAwait(false);

		IReadOnlyDictionary<int, AnnualLeaveRemaining>? annualLeaveRemainingByUserId = null;
		// Remaining allowance is computed only when the setting is on, for the single year, and
		// only from leaves of the annual leave type.
		if (globalAppSettings.GetSnapshot().GetAnnualLeaveAllowanceEnabled())
		{
			annualLeaveRemainingByUserId = await annualLeaveReader
				.GetAnnualLeaveRemainingAsync(
					from.Year,
					from.Year,
					users.Select(u => u.UserId),
					leaves.Where(x => x.LeaveTypeId == annualLeaveType.Id),
					[],
					cancellationToken)
				.ToDictionaryAsync(l => l.UserId, cancellationToken: cancellationToken)
				.ConfigureAwait(false);
		}

		// A null delegate makes Invoke yield null for every user. A user missing from the
		// dictionary gets an empty record for the year.
		Func<int, YearAnnualLeaveRemaining>? createAnnualLeaveRemainingForUser = annualLeaveRemainingByUserId != null
			? userId =>
		{
			if (annualLeaveRemainingByUserId.TryGetValue(userId, out var remaining))
			{
				return YearAnnualLeaveRemaining.Create(remaining);
			}
			return YearAnnualLeaveRemaining.CreateEmpty(userId, from.Year);
		}
			: null;

		// Each leave contributes its work days between From and To times its day fraction value;
		// with a value of 0.5, three work days add 1.5. A user's total is the sum over all leave
		// types, and a user without leave gets an empty list and a total of 0.
		return new GetAnnualLeaveSummaryResponse(
			users
				.Select(u => (User: u, Leaves: leavesByUserIds.GetValueOrDefault(u.UserId)))
				.Where(x => LeaveUserHelper.ShouldDisplayUser(
					x.User.ActiveStatus == UserActiveStatus.Archived,
					isPinned: false,
					hasLeave: x.Leaves != null))
				.Select(x => (
					x.User,
					Leaves: x.Leaves?
						.GroupBy(g => g.LeaveType)
						.Select(g => new LeaveByTypeTotalWorkDays(
							g.Key,
							g.Sum(l => rangeService.GetWorkDays(l.From, l.To).Length * l.DayFractionType.ToDayFractionValue())))
						.ToArray() ?? []))
				.Select(x => new AnnualLeaveSummaryItemModel(
					LeaveUserModel.Create(x.User),
					x.Leaves.Select(LeaveDaysModel.Create).ToArray(),
					AnnualLeaveRemainingModel.Create(createAnnualLeaveRemainingForUser?.Invoke(x.User.UserId)),
					x.Leaves.Sum(l => l.TotalWorkDays)))
				.ToArray());
	}
}
