using Microsoft.Extensions.Configuration;

namespace Oblatix.CyveTor.Shared.AppSettings.ConfigurationSource;

/// <summary>
/// Global settings from a .NET configuration, e.g. environment variables: the configuration key
/// <c>web:host:portNumber</c> (variable <c>CYVETOR_web__host__portNumber</c>) is the setting <c>web.host.portNumber</c>.
/// </summary>
public class ConfigurationSettingsSource : IDynamicSettingsSource
{
    private readonly DynamicSettings _settings;

    public ConfigurationSettingsSource(IConfiguration configuration)
    {
        var settings = new DynamicSettings();
        foreach (var (key, value) in configuration.AsEnumerable())
        {
            if (value != null)
            {
                settings = settings.UpdateOrNull(key.Replace(ConfigurationPath.KeyDelimiter, "."), value, new DynamicSettings());
            }
        }

        _settings = settings;
    }

    public DynamicSettings? GetSettings(SettingsScope scope) => scope == SettingsScope.Global ? _settings : null;
}
