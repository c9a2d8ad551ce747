using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;

namespace Oblatix.CyveTor.Server.Setup;

/// <summary>
/// The settings file that setup writes: CyraRelSettings.json in the data folder, which the server reads at start
/// over its other settings files. Setup's changes also apply to the running settings at once.
/// </summary>
public class SettingsFileUpdater : ISettingsSourceUpdater
{
    private readonly GlobalAppSettings _appSettings;
    private readonly string _path;
    private readonly AsyncLock _updateLock = new();
    private DynamicSettings _settings;

    public SettingsFileUpdater(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
        _path = Path.Combine(appSettings.GetSnapshot().DataDir(), "CyraRelSettings.json");
        _settings = File.Exists(_path) ? new DynamicSettings(JObject.Parse(File.ReadAllText(_path))) : new DynamicSettings();
        appSettings.AddReadOnlySource(this);
    }

    public IGlobalAppSettingsSnapshot GetSnapshot() => _appSettings.GetSnapshotForGlobalScope();

    /// <summary>
    /// Waits until no other update of the file is open, and opens one; <c>CommitAsync</c> writes the file.
    /// </summary>
    public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default) =>
        new GlobalAppSettingsUpdater(_appSettings, this, SettingsScope.Global, SettingsScopes.Global,
            await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false));

    public DynamicSettings? GetSettings(SettingsScope scope) => scope == SettingsScope.Global ? _settings : null;

    public async Task SaveAsync(SettingsScope scope, DynamicSettings settings, CancellationToken cancellationToken)
    {
        await File.WriteAllTextAsync(_path, settings.Values.ToString(Formatting.Indented), cancellationToken).ConfigureAwait(false);
        _settings = settings;
    }
}
