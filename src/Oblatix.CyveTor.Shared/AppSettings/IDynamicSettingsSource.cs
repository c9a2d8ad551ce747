namespace Oblatix.CyveTor.Shared.AppSettings;

public interface IDynamicSettingsSource
{
    /// <summary>
    /// The settings this source holds for the scope, or null where it holds none.
    /// </summary>
    DynamicSettings? GetSettings(SettingsScope scope);
}
