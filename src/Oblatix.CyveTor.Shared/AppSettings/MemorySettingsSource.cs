namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Global settings held in memory.
/// </summary>
public class MemorySettingsSource(DynamicSettings settings) : IDynamicSettingsSource
{
    public DynamicSettings? GetSettings(SettingsScope scope) => scope == SettingsScope.Global ? settings : null;
}
