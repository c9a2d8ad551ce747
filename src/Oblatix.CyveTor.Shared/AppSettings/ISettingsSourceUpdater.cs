namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The settings source that keeps the settings changed at run time.
/// </summary>
public interface ISettingsSourceUpdater : IDynamicSettingsSource
{
    Task SaveAsync(SettingsScope scope, DynamicSettings settings, CancellationToken cancellationToken);
}
