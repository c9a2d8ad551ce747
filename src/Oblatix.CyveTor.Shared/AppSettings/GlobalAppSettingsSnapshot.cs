/*
 * Reads typed values by dotted key from one merged JSON object; a missing key gives default(T),
 * and a missing array gives an empty one.
 */
using Newtonsoft.Json.Linq;

namespace Oblatix.CyveTor.Shared.AppSettings;

public class GlobalAppSettingsSnapshot(JObject values, bool canUpdate) : IGlobalAppSettingsSnapshot
{
    internal JObject Values => values;

    public T Get<T>(string key)
    {
        var token = new DynamicSettings(values).Get(key);
        return token == null ? default! : token.ToObject<T>()!;
    }

    public T[] GetArray<T>(string key) => Get<T[]>(key) ?? [];

    public bool CanUpdate(string key) => canUpdate;
}
