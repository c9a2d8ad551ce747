using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Global settings read from a JSON file (nested objects: <c>{ "web": { "host": { "portNumber": 8080 } } }</c>).
/// </summary>
public class FileSettingsSource : IDynamicSettingsSource
{
    private readonly DynamicSettings _settings;

    public FileSettingsSource(string path, bool optional)
    {
        _settings = !File.Exists(path) && optional ? new DynamicSettings() : new DynamicSettings(Read(path));
    }

    public DynamicSettings? GetSettings(SettingsScope scope) => scope == SettingsScope.Global ? _settings : null;

    private static JObject Read(string path)
    {
        using var reader = new JsonTextReader(File.OpenText(path)) { DateParseHandling = DateParseHandling.None };
        return JObject.Load(reader);
    }
}
