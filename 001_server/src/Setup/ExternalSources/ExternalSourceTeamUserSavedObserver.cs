/*
 * Schedules an immediate team refresh whenever a batch of saved users includes one that gains a
 * Windows SID, because that user may now belong to an Active Directory group.
 */
using System.Reactive.Linq;
using Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

public class ExternalSourceTeamUserSavedObserver : IDisposable
{
    private readonly IObservable<UsersSaved> _usersSavedObservable;
    private readonly ExternalSourceTeamRefreshScheduler _externalSourceTeamRefreshScheduler;
    private IDisposable? _userSavedSubscription;

    public ExternalSourceTeamUserSavedObserver(IObservable<UsersSaved> usersSavedObservable,
        ExternalSourceTeamRefreshScheduler externalSourceTeamRefreshScheduler)
    {
        _usersSavedObservable = usersSavedObservable;
        _externalSourceTeamRefreshScheduler = externalSourceTeamRefreshScheduler;
    }

    public void Start()
    {
        // Start is idempotent: a second call keeps the existing subscription.
        if (_userSavedSubscription != null) return;

        _userSavedSubscription = _usersSavedObservable
            .Where(saved => saved.Changes.Any(ActiveDirectoryGroupMembership.GainsWindowsSid))
            .Subscribe(_ => { _externalSourceTeamRefreshScheduler.Schedule(TimeSpan.Zero, reschedule: true); });
    }

    public void Stop()
    {
        _userSavedSubscription?.Dispose();
        // Clearing the field lets a later Start subscribe again.
        _userSavedSubscription = null;
    }

    public void Dispose()
    {
        _userSavedSubscription?.Dispose();
    }
}
