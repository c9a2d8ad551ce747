/*
 * Reads leaves from LeaveDatabase and works out, for each, the operations the current user may
 * perform. These come from the user's own id, the users whose leaves they may edit or approve, the
 * setting on seeing others' leaves and the PreviewUserTimeOfAbsenceList right. Only the
 * GetWithUserAsync methods filter by these rights; GetAllAsync and GetAsync return leaves
 * unfiltered. Every decision goes through DecideAsync.
 */
using System.Data;
using System.Security;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// The leaves of users and what the current user may do with each: see it (their own, those of users whose leaves
/// they edit or approve, or all where the settings or their role let them), change or delete it (their own before it
/// is approved, or those of users whose leaves they edit), ask for an approved leave of their own to be deleted, and
/// approve or deny requests (of users whose leaves they approve). A decision needs the leave's current timestamp.
/// </summary>
public class LeaveService(LeaveDatabase leaveDatabase, LeaveTypeDatabase leaveTypeDatabase, IUserDatabase userDatabase, IUserAccessor userAccessor,
    IAuthorizationTokenAccessor authorizationTokenAccessor, AuthorizationReader authorizationReader, GlobalAppSettings appSettings,
    RangeServiceProvider rangeServiceProvider, TranslationCache translationCache, TimeProvider timeProvider, ILogger<LeaveService> logger)
{
    /// <summary>
    /// No rights check here: every stored leave is returned.
    /// </summary>
    public Task<Leave[]> GetAllAsync(CancellationToken cancellationToken) => leaveDatabase.GetAllAsync(cancellationToken);

    /// <summary>
    /// Overlap test: a leave counts if it ends on or after query.From and starts on or before
    /// query.To, so one that begins before the range but ends inside it is included. ApprovedOnly
    /// keeps only Approved and NotRequired leaves.
    /// </summary>
    public async Task<Leave[]> GetAsync(LeaveQuery query, CancellationToken cancellationToken) =>
        (await leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(l => query.UserIds.Contains(l.UserId) && l.To >= query.From && l.From <= query.To
                        && (!query.ApprovedOnly || l.ApprovalStatus is LeaveApprovalStatus.Approved or LeaveApprovalStatus.NotRequired))
            .ToArray();

    /// <summary>
    /// The leaves the current user may see that overlap the year (0: this year), where asked only their own.
    /// </summary>
    public async Task<LeaveWithUser[]> GetWithUserAsync(int year, bool onlyCurrentUser, CancellationToken cancellationToken)
    {
        // Year 0 means the current local year. The range runs from 1 January to the day before the
        // next 1 January, which gives 366 days in a leap year.
        var from = new DateOnly(year == 0 ? timeProvider.GetLocalNow().Year : year, 1, 1);
        var to = from.AddYears(1).AddDays(-1);
        var leaves = (await leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(l => l.To >= from && l.From <= to && (!onlyCurrentUser || l.UserId == userAccessor.User.UserId));
        return await GetWithUserAsync(leaves, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Of the leaves, those the current user may see, with their user, type, work days and allowed operations.
    /// </summary>
    public async Task<LeaveWithUser[]> GetWithUserAsync(IEnumerable<Leave> leaves, CancellationToken cancellationToken)
    {
        // Materialised once because the leaves are enumerated several times below.
        var leaveArray = leaves.ToArray();
        var operations = await GetAllowedOperationsByLeaveIdAsync(leaveArray, cancellationToken).ConfigureAwait(false);
        // Only the users who own these leaves are loaded. A leave whose user or type is not found
        // is dropped below instead of failing.
        var users = (await userDatabase.GetUsersAsync(cancellationToken, leaveArray.Select(l => l.UserId).Distinct().ToArray()).ConfigureAwait(false))
            .ToDictionary(u => u.UserId);
        var types = (await leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(t => t.Id);
        var translation = await translationCache.GetTranslationAsync(cancellationToken).ConfigureAwait(false);
        var rangeService = rangeServiceProvider.Create();
        // Work days come from the range service for From..To, multiplied by 1 or 0.5; for example,
        // a half-day leave over five work days counts 2.5.
        return leaveArray
            .Where(l => operations[l.Id].Contains(LeaveOperation.View) && users.ContainsKey(l.UserId) && types.ContainsKey(l.LeaveTypeId))
            .Select(l => LeaveWithUser.Create(l, users[l.UserId], types[l.LeaveTypeId],
                rangeService.GetWorkDays(l.From, l.To).Length * l.DayFractionType.ToDayFractionValue(), operations[l.Id], translation))
            .ToArray();
    }

    public async Task<IReadOnlyDictionary<int, LeaveOperation[]>> GetAllowedOperationsByLeaveIdAsync(IEnumerable<Leave> leaves,
        CancellationToken cancellationToken)
    {
        var user = userAccessor.User;
        // All users are loaded because the authorization reader picks from them the ones whose
        // leaves this user may edit or approve.
        var users = await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        var canEdit = await GetTargetUserIdsAsync(user, Operation.EditLeaves, users, cancellationToken).ConfigureAwait(false);
        var canApprove = await GetTargetUserIdsAsync(user, Operation.LeaveApprove, users, cancellationToken).ConfigureAwait(false);
        // Either the global setting or the PreviewUserTimeOfAbsenceList right lets the user see
        // every leave.
        var canViewAll = appSettings.GetSnapshot().GetUsersCanSeeOtherUsersLeaves()
                         || authorizationTokenAccessor.Token.IsAuthorized(Operation.PreviewUserTimeOfAbsenceList);
        // Keyed by leave id, so the leaves need distinct ids; ToDictionary throws on a duplicate
        // key.
        return leaves.ToDictionary(l => l.Id, l => GetAllowedOperations(l, l.UserId == user.UserId, canViewAll, canEdit.Contains(l.UserId),
            canApprove.Contains(l.UserId)));
    }

    /// <summary>
    /// Records the current user as approver and clears any earlier approver notes.
    /// </summary>
    public Task ApproveAsync(int id, RandomSequence timestamp, CancellationToken cancellationToken) =>
        DecideAsync(id, timestamp, LeaveOperation.Approve, leave => leaveDatabase.UpdateAsync(
            leave with { ApprovalStatus = LeaveApprovalStatus.Approved, ApproverId = userAccessor.User.UserId, ApproverNotes = null }, cancellationToken),
            cancellationToken);

    /// <summary>
    /// Denies a leave request: the leave is removed; the notes go to the log.
    /// </summary>
    public Task DenyAsync(int id, string? approverNotes, RandomSequence timestamp, CancellationToken cancellationToken) =>
        DecideAsync(id, timestamp, LeaveOperation.Deny, async leave =>
        {
            // Deleting comes first, so the denial is logged only once the leave is gone; a
            // concurrency failure throws before the log line.
            await leaveDatabase.DeleteAsync(leave, cancellationToken).ConfigureAwait(false);
            logger.LogInformation("Leave {LeaveId} of user {UserId} denied by user {ApproverId}: {ApproverNotes}", leave.Id, leave.UserId,
                userAccessor.User.UserId, approverNotes);
        }, cancellationToken);

    public Task ApproveDeleteAsync(int id, RandomSequence timestamp, CancellationToken cancellationToken) =>
        DecideAsync(id, timestamp, LeaveOperation.ApproveDelete, leave => leaveDatabase.DeleteAsync(leave, cancellationToken), cancellationToken);

    /// <summary>
    /// Denies a request to delete an approved leave: the leave stays approved, with the notes.
    /// </summary>
    public Task DenyDeleteAsync(int id, string? approverNotes, RandomSequence timestamp, CancellationToken cancellationToken) =>
        DecideAsync(id, timestamp, LeaveOperation.DenyDelete, leave => leaveDatabase.UpdateAsync(
            leave with { ApprovalStatus = LeaveApprovalStatus.Approved, ApproverId = userAccessor.User.UserId, ApproverNotes = approverNotes },
            cancellationToken), cancellationToken);

    /// <summary>
    /// Needs the PreviewUserTimeOfAbsenceList right rather than a per-user right, and removes the
    /// user's leaves in any approval state.
    /// </summary>
    public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.PreviewUserTimeOfAbsenceList);
        await leaveDatabase.DeleteAllForUserAsync(userId, cancellationToken).ConfigureAwait(false);
    }

    private static LeaveOperation[] GetAllowedOperations(Leave leave, bool isOwn, bool canViewAll, bool canEdit, bool canApprove)
    {
        var operations = new List<LeaveOperation>();
        if (isOwn || canViewAll || canEdit || canApprove)
        {
            operations.Add(LeaveOperation.View);
        }

        // In this condition && binds tighter than ||, and the is-pattern tests only
        // ApprovalStatus. Edit rights allow changes in any state, while the owner may change a
        // leave only while it is Pending or NotRequired. For example, an owner without edit rights
        // gets View and RequestDelete on an Approved leave, and View and CancelDelete on a
        // DeleteRequested one.
        if (canEdit || isOwn && leave.ApprovalStatus is LeaveApprovalStatus.Pending or LeaveApprovalStatus.NotRequired)
        {
            operations.AddRange([LeaveOperation.Update, LeaveOperation.Delete]);
        }
        else if (isOwn && leave.ApprovalStatus == LeaveApprovalStatus.Approved)
        {
            operations.Add(LeaveOperation.RequestDelete);
        }

        if (isOwn && leave.ApprovalStatus == LeaveApprovalStatus.DeleteRequested)
        {
            operations.Add(LeaveOperation.CancelDelete);
        }

        // Approvers get Approve and Deny on a Pending leave, and ApproveDelete and DenyDelete on a
        // DeleteRequested one. These add to the edit and owner operations, so one user may hold
        // both sets.
        if (canApprove)
        {
            operations.AddRange(leave.ApprovalStatus switch
            {
                LeaveApprovalStatus.Pending => [LeaveOperation.Approve, LeaveOperation.Deny],
                LeaveApprovalStatus.DeleteRequested => [LeaveOperation.ApproveDelete, LeaveOperation.DenyDelete],
                _ => []
            });
        }

        return operations.ToArray();
    }

    private async Task<HashSet<int>> GetTargetUserIdsAsync(ServerUser user, Operation operation, ServerUser[] users, CancellationToken cancellationToken) =>
        (await authorizationReader.GetTargetUsersForOperationAsync(AuthorizationUser.Create(user), operation, users, cancellationToken).ConfigureAwait(false))
            .Select(u => u.UserId)
            .ToHashSet();

    /// <summary>
    /// The timestamp check comes first, so a leave that changed since the caller saw it is
    /// rejected. The rights are then worked out from the stored state, so an operation that is no
    /// longer allowed raises SecurityException. The update or delete inside decide is tied to the
    /// same timestamp again in the database.
    /// </summary>
    private async Task DecideAsync(int id, RandomSequence timestamp, LeaveOperation operation, Func<Leave, Task> decide, CancellationToken cancellationToken)
    {
        var leave = await leaveDatabase.GetAsync(id, cancellationToken).ConfigureAwait(false);
        if (leave == null || leave.Timestamp != timestamp.Format())
        {
            throw new DBConcurrencyException($"The leave {id} was changed or removed meanwhile.");
        }

        if (!(await GetAllowedOperationsByLeaveIdAsync([leave], cancellationToken).ConfigureAwait(false))[leave.Id].Contains(operation))
        {
            throw new SecurityException($"Operation {operation} is not allowed on leave {id}.");
        }

        await decide(leave).ConfigureAwait(false);
    }
}
