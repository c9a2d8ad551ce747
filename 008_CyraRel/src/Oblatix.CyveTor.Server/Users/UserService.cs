/*
 * Soft-deletes and updates users stored in the user database. Deletion loads the user by id and,
 * if found and not yet deleted, saves a deleted copy, then removes that user's timelines and their
 * custom work time entries, in that order. Update applies incoming values and writes only when
 * something changed.
 */
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Configuration;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken = default(CancellationToken))
    {
        using (Profiler.Task("UserService.Delete"))
        {
            ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if the query matches more than one user; no match gives null,
            // so an unknown id is a no-op.
            ServerUser serverUser = users.SingleOrDefault();
            // Skipping users already marked deleted keeps a repeated delete from saving again and
            // rerunning cleanup.
            if (serverUser != null && !serverUser.Deleted)
            {
                serverUser = await _userDatabase.SaveAsync(serverUser.Delete(), cancellationToken).ConfigureAwait(false);
                await RemoveAllUserReferencesAsync(serverUser, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private async Task RemoveAllUserReferencesAsync(Shared.Users.ServerUser user, CancellationToken cancellationToken)
    {
        var userId = user.ID;
        await DeleteUserTimelinesAsync(userId, cancellationToken).ConfigureAwait(false);
        await RemoveUserCustomWorkTimeAsync(userId, cancellationToken).ConfigureAwait(false);
    }

    private async Task RemoveUserCustomWorkTimeAsync(int userId, CancellationToken cancellationToken)
    {
        //remove user from custom work time settings
        var snapshot = _globalAppSettings.GetSnapshot();

        // The updater's scope depends on multitenancy. Both updaters are obtained with
        // CancellationToken.None, so only the commit honours the caller's token; the updater is
        // disposed when the method ends.
        using var coreSettings = snapshot.MultitenancyEnabled()
            ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

        var customSettings = coreSettings.GetWorkTimeCustomWorkTime();

        // ToArray collects the matches first, so RemoveRange does not change the list while it is
        // being queried.
        var toRemove = customSettings.Where(x => x.UserId == userId).ToArray();

        // Committing only when entries were removed avoids a settings write for users without
        // custom work time.
        if (toRemove.Any())
        {
            customSettings.RemoveRange(toRemove);
            coreSettings.SetWorkTimeCustomWorkTime(customSettings);
            await coreSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        // delete all his timelines
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

        // All timelines are loaded and filtered in memory; each matching one is deleted in turn
        // with the reason "DeleteUser".
        foreach (var timeline in timelines.Where(x => x.UserId == userId))
        {
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<Shared.Users.ServerUser> UpdateAsync(Oblatix.CyveTor.Shared.Users.CyveTorUser cyveTorUser, CancellationToken cancellationToken = default(CancellationToken))
    {
        using (Profiler.Task("UserService.Update"))
        {
            ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(cyveTorUser.Id), cancellationToken).ConfigureAwait(false);
            ServerUser user = users.SingleOrDefault();

            // An unknown id yields null rather than an exception.
            if (user == null)
                return null;

            ServerUser updatedUser = user.Update(cyveTorUser);

            // When Update leaves the user equal to the stored one, nothing is saved and the
            // unsaved copy is returned.
            if (!updatedUser.Equals(user))
                updatedUser = await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);

            return updatedUser;
        }
    }
}
