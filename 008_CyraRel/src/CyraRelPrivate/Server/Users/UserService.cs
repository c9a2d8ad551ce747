/*
 * Removes everything tied to deleted users and clears stale password-reset secrets, working
 * through the many databases and services injected into the primary constructor.
 * RemoveAllDeletedUserReferencesAsync loads users including those marked deleted and passes each
 * deleted one to RemoveAllUserReferencesAsync. That method strips the user's id from leaves,
 * project assignments, teams, global settings, licenses, time-off requests and public holidays,
 * then removes the user's own records, caches, auth methods and attachments links. The steps run
 * one after another with no transaction, so a failure partway leaves the earlier steps applied.
 */
using Autofac;
using Oblatix.CyveTor.Server.Annotations.Layers.BusinessLayer;
using Oblatix.CyveTor.Server.Annotations.Layers.ControllerLayer;
using Oblatix.CyveTor.Server.Annotations.Layers.DatabaseLayer;
using Oblatix.CyveTor.Server.Announcements;
using Oblatix.CyveTor.Server.Applications.PublicApplications;
using Oblatix.CyveTor.Server.AttachmentsOfAbsence;
using Oblatix.CyveTor.Server.Audit;
using Oblatix.CyveTor.Server.Audit.Auth;
using Oblatix.CyveTor.Server.Cache;
using Oblatix.CyveTor.Server.Filtering;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.LeaveOfAbsence.PublicHolidays;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Permissions;
using Oblatix.CyveTor.Server.Projects;
using Oblatix.CyveTor.Server.ProjectsTree;
using Oblatix.CyveTor.Server.ProjectsTree.ProjectCreation;
using Oblatix.CyveTor.Server.RemoteAgent;
using Oblatix.CyveTor.Server.RemoteAgent.TimelineSettings;
using Oblatix.CyveTor.Server.TimeOff;
using Oblatix.CyveTor.Server.Timesheets;
using Oblatix.CyveTor.Server.Timesheets.TimesheetUsers;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.NotificationCenter;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.ProjectsTree;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.TimeOff;
using Oblatix.CyveTor.Shared.TimePeriods;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.WebClients;
using Oblatix.Util.Services.LogService;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService(
	IUserDatabase                    _userDatabase,
	ILog                             _log,
	IClientVersionDatabase           _clientVersionDatabase,
	IUpdateVersionDatabase           _updateVersionDatabase,
	IGlobalAppSettingsUpdater        _globalAppSettingsUpdater,
	IProjectDatabase                 _projectDatabase,
	IProjectAssignmentDatabase       _projectAssignmentDatabase,
	IProjectCreationDatabase         _projectCreationDatabase,
	ITimesheetUserDatabase           _timesheetUserDatabase,
	ILicenseService                  _licenseService,
	ILicenseUsageDatabase            _licenseUsageDatabase,
	IActivityChangesService          _activityChangesService,
	IMemoryCache                     _cache,
	IAuthenticationService           _authService,
	IAuditProxy                      _audit,
	ILeaveDatabase                   _leaveDatabase,
	ITeamDatabase                    _teamDatabase,
	ITimeOffRequestDatabase          _timeOffRequestDatabase,
	IPublicHolidayDatabase           _publicHolidayDatabase,
	INotificationDatabase            _notificationDatabase,
	ILifetimeScope                   _stash,
	ILeaveUsageService               _leaveUsageService,
	IAnnouncementDatabase            _announcementDatabase,
	IAttachmentDatabase              _attachmentDatabase,
	TimeProvider                     _timeProvider,
	EffectiveProductivityUpdateQueue _effectiveProductivityUpdateQueue,
	IUserImportHistoryItemDatabase   _userImportHistoryDatabase,
	ILeaveOfAbsenceDatabase          _leaveOfAbsenceDatabase,
	IWebClientDatabase               _webClientDatabase,
	IPublicApplicationDatabase       _publicApplicationDatabase,
	IPermissionService               _permissionService
) : IUserService {
	// Runs the full cleanup for every user whose Deleted flag is set, one user at a time; an
	// exception for one user ends the loop and the remaining users are not processed.
	public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken) {
		using var _ = Profiler.Task("UserService.RemoveAllDeletedUserReferences");

		// IncludeMarkedAsDeleted is set to true so users marked as deleted are part of the result;
		// the Where below then keeps only those.
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);

		foreach (var user in users.Where(a => a.Deleted)) {
			await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
		}
	}

	// Clears the reset secret of any user who has one and either has no reset date or whose reset
	// date is more than one day before the current UTC time.
	public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken) {
		using var _ = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
		// Example: a reset dated exactly 24 hours ago gives TotalDays 1.0, which is not greater
		// than 1, so it is kept; at 24 hours and one minute it is about 1.0007 and is cleared. A
		// secret with a null date is cleared at once.
		foreach (var user in users.Where(a => a.PasswordResetSecret != null
		                                      && (a.PasswordResetDate == null
		                                          || _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc).Subtract(a.PasswordResetDate.Value).TotalDays > 1))) {
			// The value returned by RemoveResetPassword is what gets saved.
			await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
		}
	}

	// Each block below removes one kind of reference to the user; the user record itself is
	// removed only after the assignment, team, settings, license, auth and time-off references
	// have been handled.
	public async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken) {
		using var _ = Profiler.Task(nameof(RemoveAllUserReferencesAsync));
		// Each annual leave that lists the user is saved again with the user's id filtered out of
		// UserIds; the loaded list is returned as the lambda's result.
		await _stash.ForceHash<AnnualLeave[]>(async () => {
			var allowedLeaves = await _leaveDatabase.GetAnnualLeavesBasedOnUserIdForCleanupOnly(user.Id, cancellationToken).ConfigureAwait(false);
			foreach (AnnualLeave item in allowedLeaves) {
				var updatedAnnualLeave = item with { UserIds = [.. item.UserIds.Where(a => a != user.Id)] };
				await _leaveDatabase.SaveAllowedLeaveAsync(updatedAnnualLeave, cancellationToken).ConfigureAwait(false);
			}

			return allowedLeaves;
		}).ConfigureAwait(false);

		// Declared with using, so the updater is disposed when the method ends, after every
		// project has been examined.
		using var assignmentUpdater = AssignmentUpdater.Create();
		foreach (var project in await _projectDatabase.GetProjectsForAssignmentAsync(cancellationToken).ConfigureAwait(false)) {
			var assignment = await _projectAssignmentDatabase.GetExplicitAssignmentAsync(project.Id, cancellationToken).ConfigureAwait(false);
			var updated    = false;
			// Direct user assignments are rewritten as the same list without this user.
			if (assignment.Users.Any(a => a.UserId == user.Id)) {
				updated = true;
				// No need to invalidate cache because it's result of this method
				await _projectAssignmentDatabase.AssignUsersAsync(project.Id,
				                                                  assignment.Users.Where(a => a.UserId != user.Id),
				                                                  cancellationToken)
				                                .ConfigureAwait(false);
			}

			// Any assigned team that contains the user is dropped from the project's team
			// assignment as a whole; for example, with teams A (containing the user) and B
			// assigned, only B remains.
			if (assignment.Teams.Any(a => a.Team.Users.Select(a => a.UserId).Contains(user.Id))) {
				updated = true;
				// No need to invalidate cache because it's result of this method
				await _projectAssignmentDatabase.AssignTeamsAsync(project.Id,
				                                                  assignment.Teams.Where(a => !a.Team.Users.Select(a => a.UserId).Contains(user.Id)),
				                                                  cancellationToken)
				                                .ConfigureAwait(false);
			}

			// Only projects whose assignment actually changed are queued, by project id and tree
			// id.
			if (updated) {
				await assignmentUpdater.QueueAsync(project.Id, project.Tree.Id).ConfigureAwait(false);
			}
		}

		// The create lock is held from here until the method returns, so it also covers all later
		// steps, not only the creation cleanup below.
		await using var _1 = await _projectDatabase.CreateProjectsCreateLockAsync(cancellationToken).ConfigureAwait(false);

		// Project creations based on this user are removed by their project id.
		foreach (var item in await _projectCreationDatabase.GetUserBasedCreationsAsync(user.Id, cancellationToken).ConfigureAwait(false)) {
			await _projectCreationDatabase.RemoveCreationAsync(item.ProjectId, cancellationToken).ConfigureAwait(false);
		}

		// Each team with the user as a member is saved again with that member filtered out of
		// Users.
		Team[] teamsById = await _stash.ForceHash(async () => await _teamDatabase.GetTeamsWithMemberAsync(user.Id, cancellationToken).ConfigureAwait(false)).ConfigureAwait(false);
		foreach (var team in teamsById) {
			var updatedTeam = team with { Users = [.. team.Users.Where(a => a.UserId != user.Id)] };
			await _stash.ForceHash(async () => await _teamDatabase.SaveTeamAsync(updatedTeam, cancellationToken).ConfigureAwait(false)).ConfigureAwait(false);
		}

		// A separate settings updater is built from the current global settings for the removal
		// below.
		IGlobalAppSettingsUpdater globalAppSettingsUpdater = await _stash.ForceHash(bypassRequestCache: true)
		                                                                 .Run(() => IGlobalAppSettingsUpdater.Create(_globalAppSettingsUpdater.Settings, _stash))
		                                                                 .ConfigureAwait(false);

		// The filter changes returned by RemoveUserAsync are applied before SaveAsync so that the
		// saved settings include them; the instance is cleared only after saving.
		await _stash.ForceHash(async () => {
			var filterChanges = await globalAppSettingsUpdater.RemoveUserAsync(user.Id, cancellationToken).ConfigureAwait(false);
			await globalAppSettingsUpdater.ApplyAsync(filterChanges, cancellationToken).ConfigureAwait(false);

			await globalAppSettingsUpdater.SaveAsync().ConfigureAwait(false);
			globalAppSettingsUpdater.ClearInstance();

			return globalAppSettingsUpdater;
		}).ConfigureAwait(false);

		// All timesheet users are read and those belonging to this user are saved with Deleted set
		// to true rather than removed.
		foreach (var timesheetUser in await _timesheetUserDatabase.GetAsync(TimesheetUserDatabaseQuery.All, cancellationToken).ConfigureAwait(false)) {
			if (timesheetUser.UserId == user.Id) {
				await _timesheetUserDatabase.SaveAsync(timesheetUser with { Deleted = true }, cancellationToken).ConfigureAwait(false);
			}
		}

		// The user's license is set to not assigned before the usage history is rewritten.
		await _licenseService.AssignLicenseAsync(user.Id, new ServerLicenseAssigned(false, null), cancellationToken).ConfigureAwait(false);
		// Usage history is read from 1900-01-01 up to today's local date, which covers every
		// stored entry up to today.
		var licenseUsage = await _stash.ForceHash(async () => (await _licenseUsageDatabase.GetHistoryAsync(new DateOnly(1900, 1, 1), DateOnly.FromDateTime(DateTime.Today), cancellationToken)
		                                                                                  .ConfigureAwait(false)).Values)
		                               .ConfigureAwait(false);

		// For each usage entry that lists the user, the whole history is saved with the user
		// stripped from every entry, so a user listed in three entries causes three saves of the
		// same array.
		foreach (var licensedUser in licenseUsage.SelectMany(a => a.Users)) {
			if (licensedUser.UserId != user.Id) {
				continue;
			}

			var licensesUpdated = licenseUsage.Select(a => a with { Users = a.Users.Where(b => b.UserId != user.Id).ToArray() }).ToArray();
			await _stash.ForceHash(async () => await _licenseUsageDatabase.SaveUsageAsync(licensesUpdated, forceUpdate: true, cancellationToken).ConfigureAwait(false)).ConfigureAwait(false);
		}

		await _activityChangesService.ReportUserActivityChangeAsync(user.Id).ConfigureAwait(false);
		// The cached permissions for this user are removed so they are not read again after the
		// cleanup.
		_cache.Remove(PermissionService.PermissionsCacheKey(user.Id));

		// ignoreCache is true so the method list comes from current data; each method is removed
		// by its provider identifier.
		foreach (ServerUserAuthMethod authMethod in await _authService.GetUserMethodsAsync(user.Id, ignoreCache: true, cancellationToken).ConfigureAwait(false)) {
			await _authService.RemoveAuthMethodAsync(user.Id, authMethod.ProviderIdentifier, cancellationToken).ConfigureAwait(false);
		}

		// Only requests owned by other users are considered here; for each one, the requests
		// affected by this user are reloaded and any with a matching id are saved with the user
		// dropped from AffectedUserIds.
		foreach (var timeOffRequest in await _timeOffRequestDatabase.GetAffectedPeriodByOtherUserAsync(MonthOrRange.All, user.Id, cancellationToken).ConfigureAwait(false)) {
			if (timeOffRequest.UserId == user.Id) {
				continue;
			}

			var timeOffRequestsAffected = await _timeOffRequestDatabase.GetAffectedByAsync(user.Id, MonthOrRange.All, cancellationToken).ConfigureAwait(false);

			foreach (TimeOffRequest? ourRequests in timeOffRequestsAffected.Where(a => a.Id == timeOffRequest.Id)) {
				var updatedRequest = ourRequests with { AffectedUserIds = ourRequests.AffectedUserIds.Where(a => a != user.Id).ToArray() };
				await _timeOffRequestDatabase.SaveAsync(updatedRequest, cancellationToken).ConfigureAwait(false);
			}
		}

		// Requests owned by the user are deleted outright, using the owner id and request id from
		// each request.
		foreach (TimeOffRequest? request in await _timeOffRequestDatabase.GetByUserAsync(user.Id, MonthOrRange.All, cancellationToken).ConfigureAwait(false)) {
			await _timeOffRequestDatabase.DeleteAsync(request.UserId, request.Id, cancellationToken).ConfigureAwait(false);
		}

		// Public holidays are handled like annual leaves: each one listing the user is saved with
		// the id filtered out of UserIds.
		var publicHolidayByUser = await _stash.ForceHash(async () => await _publicHolidayDatabase.GetPublicHolidaysByUserIdForCleanupOnly(user.Id, cancellationToken).ConfigureAwait(false)).ConfigureAwait(false);
		foreach (var publicHoliday in publicHolidayByUser) {
			var updatedPublicHoliday = publicHoliday with { UserIds = [.. publicHoliday.UserIds.Where(a => a != user.Id)] };
			await _stash.ForceHash(async () => await _publicHolidayDatabase.SaveAsync(updatedPublicHoliday, cancellationToken).ConfigureAwait(false)).ConfigureAwait(false);
		}

		foreach (PublicApplicationEntity? item in await _publicApplicationDatabase.GetByUserAsync(user.Id, cancellationToken).ConfigureAwait(false)) {
			await _publicApplicationDatabase.MaybeRemoveAsync(item.Id, cancellationToken).ConfigureAwait(false);
		}

		// The cached user entry is removed right after the record so a stale copy is not served.
		await _userDatabase.MaybeRemoveAsync(user.Id, cancellationToken).ConfigureAwait(false);
		_cache.Remove(CacheKeys.User(user.Id));
		// The notification query is narrowed to this user's id, so only their notifications are
		// removed.
		await _notificationDatabase.RemoveAsync(NotificationDatabaseQuery.All with { UserId = user.Id }, cancellationToken).ConfigureAwait(false);
		await _announcementDatabase.RemoveUserLinksAsync(user.Id, cancellationToken).ConfigureAwait(false);
		var leaveOfAbsences = await _leaveOfAbsenceDatabase.GetLeaveOfAbsencesByUserIdAsync(user.Id, cancellationToken);

		// Each leave of absence is removed first, then attachment parent references to it are
		// invalidated under the LeaveOfAbsence purpose.
		foreach (var leaveOfAbsence in leaveOfAbsences) {
			await _leaveOfAbsenceDatabase.MaybeRemoveLeaveOfAbsenceAsync(leaveOfAbsence.Id, cancellationToken);
			await _attachmentDatabase.InvalidateChildrenReferenceAsync(leaveOfAbsence.Id, AttachmentParentPurpose.LeaveOfAbsence, cancellationToken).ConfigureAwait(false);
		}

		// Attachments whose parent is the user itself are handled under the UserAttachment
		// purpose.
		await _attachmentDatabase.InvalidateChildrenReferenceAsync(user.Id, AttachmentParentPurpose.UserAttachment, cancellationToken).ConfigureAwait(false);

		// The import-history lock is held only for this block; the user's history is removed only
		// when ChangePerformed is true.
		await using (await _userImportHistoryDatabase.CreateChangesLockAsync(cancellationToken).ConfigureAwait(false)) {
			var historyForUser = await _userImportHistoryDatabase.GetAllForUserAsync(user.Id, cancellationToken).ConfigureAwait(false);
			if (historyForUser.ChangePerformed) {
				await _userImportHistoryDatabase.RemoveAsync(user.Id, cancellationToken);
			}
		}

		// The object returned by BeginFor for this user is applied as the last step, after every
		// other reference has been handled.
		await (await _effectiveProductivityUpdateQueue.BeginFor(user.Id).ConfigureAwait(false)).Apply(cancellationToken).ConfigureAwait(false);
	}
}
