/*
 * Deletes every stored trace of one user: timelines, server roles, leaves, notifications, annual
 * leaves, team memberships, custom work-time settings, screenshots, user-scoped settings, tokens,
 * directory account state and AI tag run logs, and then the user record itself. Each step is
 * awaited in turn inside an outer user-context scope created with no permissions. Nested scopes
 * granting specific operations are opened only around the steps that need them. A branch on the
 * multitenancy setting chooses between wiping tenant-wide leave types, tag combination lists and
 * all assignments, or removing only the shared assignments this user created.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Assignments;
using Oblatix.CyveTor.Server.ConfigManagement;
using Oblatix.CyveTor.Server.Authorization;
using Oblatix.CyveTor.Server.Database;
using Oblatix.CyveTor.Server.DataRetention;
using Oblatix.CyveTor.Server.Logging;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.DemoMode;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveType;
using Oblatix.CyveTor.Server.LeaveOfAbsence.TagCombinationList;
using Oblatix.CyveTor.Server.Model;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Reports;
using Oblatix.CyveTor.Server.ServerState;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Server.Themes;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared.Authorization;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Exceptions;
using Oblatix.CyveTor.Shared.Licensing;
using Oblatix.CyveTor.Shared.Notifications;
using Oblatix.CyveTor.Shared.Periods;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Times;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// The user row is deleted after every other step, so an exception thrown by any earlier
        /// step leaves the user record in place.
        /// </summary>
        public async Task RemoveAllUserReferences(ServerUserModel user, CancellationToken cancellationToken)
        {
            // Steps that need rights open nested scopes with specific operations inside this
            // no-permission scope.
            using (Profiler.Task("UserService.RemoveAllUserReferences"))
            using (var userContextScope = _userContextScopeFactory.CreateWithNoPermissions(user))
            {
                // timelines
                await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);

                // This scope grants only private-data delete and is disposed as soon as the leave
                // deletion returns.
                using (var privateDataScope = _userContextScopeFactory.CreateWithPermissions(user, Operation.PrivateDataDelete))
                {
                    await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
                }

                await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

                // delete all annual leaves for user
                using (var privateDataScope = _userContextScopeFactory.CreateWithPermissions(user, Operation.AdministrationDataView))
                {
                    // All annual leaves are loaded and then filtered in memory by user id, so the
                    // cost grows with the whole table rather than with this user's entries.
                    var allAnnualLeaves = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                    var userAnnualLeaves = allAnnualLeaves.Where(x => x.UserId == user.UserId).ToArray();
                    foreach (var annualLeave in userAnnualLeaves)
                    {
                        // Each delete is given CancellationToken.None, and the loop does not check
                        // the caller's token, so cancellation does not stop it partway through.
                        await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);
                    }
                }

                // tags
                if (_multitenancySettings.Enabled)
                {
                    // These calls take no user id: in multitenant mode the tenant's leave types,
                    // its tag combination lists and every assignment are deleted, not only this
                    // user's.
                    using (var privateDataScope = _userContextScopeFactory.CreateWithPermissions(user, Operation.AdministrationDataDelete, Operation.AdministrationDataView))
                    {
                        await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                    }

                    await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                    // With a using declaration, the updater is disposed at the end of the
                    // enclosing if block; the braces below only form a plain block.
                    using var  assignmentUpdater =  await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                    {
                        // Deletions are recorded on the updater and written out by the following
                        // CommitAsync.
                        assignmentUpdater.DeleteAll();
                        await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }
                }

                // Teams
                var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                // Teams are loaded in full and checked one by one.
                foreach (var team in teams)
                {
                    if (team.Members.Any(x => x.UserId == user.UserId))
                    {
                        // The value saved is the one RemoveMember returns, and it is saved only
                        // for teams that list the user.
                        await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
                    }
                }

                // Custom work time settings
                await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);

                // screenshots
                await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

                // User settings
                using (var globalAppSettingsUpdater = await _globalAppSettings.GetUpdaterAsync(new[] { new SettingsScope("User", user.UserId.ToString()) }, null, cancellationToken).ConfigureAwait(false))
                {
                    // Every root key under the user's settings scope is deleted on the same
                    // updater.
                    foreach (var key in globalAppSettingsUpdater.GetAllRootKeys())
                    {
                        globalAppSettingsUpdater.Delete(key);
                    }

                    // The email-report cleanup works on this updater before CommitAsync, so its
                    // changes are written in the same commit as the key deletions.
                    globalAppSettingsUpdater.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);
                    await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

                // This branch runs only without multitenancy, where the tenant-wide assignment
                // wipe above is skipped.
                if (!_multitenancySettings.Enabled)
                {
                    using (var sharedAssignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // An assignment matches if any of its component values is a
                        // created-by-user component naming this user. Ids are compared as strings,
                        // so the user id is converted with ToString.
                        sharedAssignmentUpdater.DeleteRange(x => x.AssignmentComponentValues.Any(v => v is SharedAssignmentComponentCreatedByUserModel s && s.UserId == user.UserId.ToString()));
                        await sharedAssignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }
                }

                // This store is used only when its field is set; the same null check guards the
                // four stores that follow.
                if (_authTokenDatabase != null)
                {
                    await _authTokenDatabase.DeleteByUserIdAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                }

                if (_authAuthorizationDatabase != null)
                {
                    await _authAuthorizationDatabase.DeleteByUserIdAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                }

                if (_apiTokenDatabase != null)
                {
                    await _apiTokenDatabase.DeleteByUserIdAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                }

                if (_apiUsageDatabase != null)
                {
                    await _apiUsageDatabase.DeleteByUserIdAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                }

                if (_directoryAccountStateDatabase != null)
                {
                    // A null AuthMethods list is replaced with an empty one, so no directory
                    // entries are deleted. Otherwise, each method's type and external key select
                    // one entry to delete.
                    foreach (var authMethod in user.AuthMethods ?? new ReadOnlyEquatableList<ServerUserAuthMethod>(Array.Empty<ServerUserAuthMethod>()))
                    {
                        await _directoryAccountStateDatabase.DeleteAsync(authMethod.MethodType, authMethod.ExternalKey, cancellationToken).ConfigureAwait(false);
                    }
                }

                // AI tag run logs
                await _aiTagRunLogDatabase.DeleteByUserIdAsync(user.UserId, cancellationToken).ConfigureAwait(false);

                // User itself
                await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
