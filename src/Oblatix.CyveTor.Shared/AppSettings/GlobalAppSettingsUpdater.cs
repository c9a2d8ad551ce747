/*
 * Collects changes to one scope in a private copy while holding the update lock, and reads merge
 * that copy over the other sources. CommitAsync saves the copy and then notifies subscribers.
 * Dispose releases the lock, with or without a commit.
 */
namespace Oblatix.CyveTor.Shared.AppSettings;

internal sealed class GlobalAppSettingsUpdater(GlobalAppSettings appSettings, ISettingsSourceUpdater source, SettingsScope scope,
    SettingsScope[] scopes, IDisposable updateLock) : IGlobalAppSettingsUpdater
{
    private DynamicSettings _settings = source.GetSettings(scope) ?? new DynamicSettings();

    public T Get<T>(string key) => Snapshot().Get<T>(key);

    public T[] GetArray<T>(string key) => Snapshot().GetArray<T>(key);

    public bool CanUpdate(string key) => true;

    /// <summary>
    /// With Force, empty defaults are passed, so a value equal to its default is still kept.
    /// </summary>
    public void Update(string key, object? value, UpdateOptions options = UpdateOptions.None) =>
        _settings = _settings.UpdateOrNull(key, value, options.HasFlag(UpdateOptions.Force) ? new DynamicSettings() : appSettings.Defaults);

    public void Delete(string key, DeleteOptions options = DeleteOptions.None) => _settings = _settings.UpdateOrNull(key, null, appSettings.Defaults);

    public async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        // If SaveAsync throws, subscribers are not notified and the changes stay only in this
        // updater.
        await source.SaveAsync(scope, _settings, cancellationToken).ConfigureAwait(false);
        appSettings.NotifySubscribers();
    }

    public IEnumerable<string> GetAllRootKeys() => _settings.Values.Properties().Select(p => p.Name).ToArray();

    public void Dispose() => updateLock.Dispose();

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    private IGlobalAppSettingsSnapshot Snapshot() => appSettings.CreateSnapshot(scopes, (scope, _settings));
}
