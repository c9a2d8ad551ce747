using System.Collections.Immutable;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.AsyncHelpers;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The application's settings, from sources in the order they are added: a later source wins over an earlier one,
/// the source of the settings changed at run time (<see cref="SetSourceUpdater"/>) over all of them, and a narrower
/// scope (e.g. a user's) over the global one.
/// </summary>
public class GlobalAppSettings
{
    private readonly AsyncLock _updateLock = new();
    private ImmutableList<IDynamicSettingsSource> _sources = ImmutableList<IDynamicSettingsSource>.Empty;
    private ISettingsSourceUpdater? _sourceUpdater;
    private ImmutableList<Action<IGlobalAppSettingsSnapshot>> _subscribers = ImmutableList<Action<IGlobalAppSettingsSnapshot>>.Empty;

    /// <summary>
    /// Gives the scopes of the current context, used by <see cref="GetSnapshot()"/>.
    /// </summary>
    public ISettingsScopesAccessor? ScopesAccessor { get; set; }

    /// <summary>
    /// The default values, against which an update tells whether a value is the default.
    /// </summary>
    public DynamicSettings Defaults { get; set; } = new();

    public void AddReadOnlySource(IDynamicSettingsSource source)
    {
        ImmutableInterlocked.Update(ref _sources, sources => sources.Add(source));
        NotifySubscribers();
    }

    /// <summary>
    /// Makes the source the one that keeps the settings changed at run time.
    /// </summary>
    public void SetSourceUpdater(ISettingsSourceUpdater sourceUpdater)
    {
        _sourceUpdater = sourceUpdater;
        NotifySubscribers();
    }

    /// <summary>
    /// Calls the action with the global settings whenever they change, until the result is disposed.
    /// </summary>
    public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
    {
        ImmutableInterlocked.Update(ref _subscribers, subscribers => subscribers.Add(onChanged));
        return new Helpers.Disposable(() => ImmutableInterlocked.Update(ref _subscribers, subscribers => subscribers.Remove(onChanged)));
    }

    public IGlobalAppSettingsSnapshot GetSnapshot() => CreateSnapshot(ScopesAccessor?.Scopes);

    /// <summary>
    /// The settings of the given scopes; without scopes those of the current context, or the global ones where
    /// <paramref name="useCurrentScopes"/> is false.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope[]? scopes, bool useCurrentScopes = true) =>
        CreateSnapshot(scopes ?? (useCurrentScopes ? ScopesAccessor?.Scopes : null));

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => CreateSnapshot(null);

    /// <summary>
    /// Waits until no other updater is open, and opens one for the global settings.
    /// </summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync(SettingsScopes.Global, cancellationToken);

    /// <summary>
    /// An updater for the narrowest scope of the current context (the signed-in user's; else the global scope).
    /// </summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync(ScopesAccessor?.Scopes ?? SettingsScopes.Global, cancellationToken);

    /// <summary>
    /// Waits until no other updater is open, and opens one for the narrowest of the scopes.
    /// </summary>
    public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, CancellationToken cancellationToken = default)
    {
        var sourceUpdater = _sourceUpdater ?? throw new InvalidOperationException("No settings source keeps the settings changed at run time.");
        var updateLock = await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false);
        return new GlobalAppSettingsUpdater(this, sourceUpdater, scopes.LastOrDefault() ?? SettingsScope.Global, scopes, updateLock);
    }

    internal void NotifySubscribers()
    {
        var snapshot = GetSnapshotForGlobalScope();
        foreach (var subscriber in _subscribers)
        {
            subscriber(snapshot);
        }
    }

    internal GlobalAppSettingsSnapshot CreateSnapshot(SettingsScope[]? scopes, (SettingsScope Scope, DynamicSettings Settings)? pending = null)
    {
        var values = new JObject();
        var sources = _sources;
        var sourceUpdater = _sourceUpdater;
        foreach (var scope in new[] { SettingsScope.Global }.Concat((scopes ?? []).Where(s => s != SettingsScope.Global)))
        {
            foreach (var source in sources)
            {
                source.GetSettings(scope)?.MergeInto(values);
            }

            (pending?.Scope == scope ? pending.Value.Settings : sourceUpdater?.GetSettings(scope))?.MergeInto(values);
        }

        return new GlobalAppSettingsSnapshot(values, sourceUpdater != null);
    }
}
