using System.Collections;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.Databases.Timelines;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// The field values a change gives a timeline entity (name, color, groupId, interval …), by field name; written as
/// a JSON object.
/// </summary>
[JsonConverter(typeof(EntityValuesConverter))]
public sealed class EntityValues(IReadOnlyDictionary<string, object?> values) : IEnumerable<KeyValuePair<string, object?>>
{
    public static EntityValues CreateNonNullValues(params KeyValuePair<string, object?>[] values) =>
        new(values.Where(v => v.Value != null).GroupBy(v => v.Key).ToDictionary(g => g.Key, g => g.Last().Value));

    public object? this[string name] => values.GetValueOrDefault(name);

    /// <summary>
    /// The entity's values after this change is applied to <paramref name="previous"/>: changed fields replace the
    /// earlier ones.
    /// </summary>
    public EntityValues ApplyTo(EntityValues? previous) =>
        previous == null ? this : new(previous.Where(v => !values.ContainsKey(v.Key)).Concat(values).ToDictionary(v => v.Key, v => v.Value));

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
