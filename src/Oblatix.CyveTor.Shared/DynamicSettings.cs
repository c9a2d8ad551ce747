using Newtonsoft.Json.Linq;

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// Settings as a tree of JSON values, addressed by dotted keys such as <c>web.host.portNumber</c>.
/// Names match ignoring case. An instance is not changed: an update gives a new instance.
/// </summary>
public class DynamicSettings
{
    private readonly JObject _values;

    public DynamicSettings() : this(new JObject())
    {
    }

    public DynamicSettings(JObject values)
    {
        _values = values;
    }

    internal JObject Values => _values;

    /// <summary>
    /// The value of the key, or null where it is not set.
    /// </summary>
    public JToken? Get(string key)
    {
        JToken? token = _values;
        foreach (var name in key.Split('.'))
        {
            token = (token as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
        }

        return token;
    }

    /// <summary>
    /// Sets the key to the value, or removes it where the value equals the default, so that the default applies.
    /// </summary>
    public DynamicSettings UpdateOrNull(string key, object? value, DynamicSettings defaults)
    {
        var token = value == null ? null : JToken.FromObject(value);
        var values = (JObject)_values.DeepClone();
        var names = key.Split('.');
        var parent = values;
        foreach (var name in names[..^1])
        {
            if (parent.GetValue(name, StringComparison.OrdinalIgnoreCase) is not JObject child)
            {
                parent.Remove(name);
                child = new JObject();
                parent[name] = child;
            }

            parent = child;
        }

        var existing = parent.Property(names[^1], StringComparison.OrdinalIgnoreCase);
        existing?.Remove();
        if (token != null && !JToken.DeepEquals(token, defaults.Get(key)))
        {
            parent[existing?.Name ?? names[^1]] = token;
        }

        return new DynamicSettings(values);
    }

    /// <summary>
    /// Copies these values over the target's: objects are merged, other values replace; unset (null) values are skipped.
    /// </summary>
    internal void MergeInto(JObject target) => Merge(target, _values);

    private static void Merge(JObject target, JObject source)
    {
        foreach (var property in source.Properties())
        {
            if (property.Value.Type == JTokenType.Null)
            {
                continue;
            }

            var existing = target.Property(property.Name, StringComparison.OrdinalIgnoreCase);
            if (existing?.Value is JObject targetObject && property.Value is JObject sourceObject)
            {
                Merge(targetObject, sourceObject);
                continue;
            }

            existing?.Remove();
            target[existing?.Name ?? property.Name] = property.Value.DeepClone();
        }
    }
}
