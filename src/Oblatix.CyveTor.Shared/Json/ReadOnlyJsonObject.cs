/*
 * Turns Newtonsoft token trees into an immutable dictionary. Read loads one token from a reader,
 * FromToken maps objects, arrays and plain values recursively, and the private constructor keeps
 * the resulting dictionary as it is. Parse and the converter both go through Read, and writing
 * hands the inner dictionary back to the serializer.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.Equatable;

namespace Oblatix.CyveTor.Shared.Json;

/// <summary>
/// A JSON object that cannot be changed. Its values are strings, numbers (long, double), booleans, nulls, nested
/// ReadOnlyJsonObjects and <see cref="ReadOnlyEquatableList{T}"/>s of these; it equals another with the same values.
/// Newtonsoft.Json reads and writes it as a plain JSON object, leaving date-like strings as strings.
/// </summary>
[JsonConverter(typeof(Converter))]
public sealed class ReadOnlyJsonObject : IReadOnlyDictionary<string, object?>, IEquatable<ReadOnlyJsonObject>
{
    /// <summary>
    /// Never changed after construction; Equals and GetHashCode depend on that.
    /// </summary>
    private readonly Dictionary<string, object?> _values;

    private ReadOnlyJsonObject(Dictionary<string, object?> values)
    {
        _values = values;
    }

    /// <summary>
    /// Reads a JSON object; null for the JSON <c>null</c>.
    /// </summary>
    public static ReadOnlyJsonObject? Parse(string json)
    {
        using var reader = new JsonTextReader(new StringReader(json));
        return Read(reader);
    }

    public object? this[string key] => _values[key];

    public IEnumerable<string> Keys => _values.Keys;

    public IEnumerable<object?> Values => _values.Values;

    public int Count => _values.Count;

    public bool ContainsKey(string key) => _values.ContainsKey(key);

    public bool TryGetValue(string key, [MaybeNullWhen(false)] out object? value) => _values.TryGetValue(key, out value);

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// With equal counts, finding every key of this object in the other proves that the key sets
    /// are the same. Values go through object.Equals, so a long 1 and a double 1.0 differ.
    /// </summary>
    public bool Equals(ReadOnlyJsonObject? other) =>
        other != null && Count == other.Count
                      && _values.All(pair => other.TryGetValue(pair.Key, out var value) && Equals(pair.Value, value));

    public override bool Equals(object? obj) => Equals(obj as ReadOnlyJsonObject);

    /// <summary>
    /// The XOR of the per-pair hashes does not depend on dictionary order, so two equal objects
    /// built in different key orders hash alike. Count seeds the hash.
    /// </summary>
    public override int GetHashCode() => _values.Aggregate(Count, (hash, pair) => hash ^ HashCode.Combine(pair.Key, pair.Value));

    private static ReadOnlyJsonObject? Read(JsonReader reader)
    {
        // Date parsing is switched off for the read, so an ISO-like date string stays a string.
        // The old setting is restored afterwards because the reader belongs to the caller.
        var dateParseHandling = reader.DateParseHandling;
        reader.DateParseHandling = DateParseHandling.None;
        try
        {
            // A top-level null gives null; an array or plain value is rejected.
            return JToken.ReadFrom(reader) switch
            {
                JObject jObject => (ReadOnlyJsonObject)FromToken(jObject)!,
                { Type: JTokenType.Null } => null,
                var token => throw new JsonSerializationException($"The JSON is a {token.Type}, not an object.")
            };
        }
        finally
        {
            reader.DateParseHandling = dateParseHandling;
        }
    }

    /// <summary>
    /// Arrays become ReadOnlyEquatableLists, so nested arrays compare by content. Plain values
    /// become the value the JValue holds, such as long for integers, double for fractions and null
    /// for JSON null.
    /// </summary>
    private static object? FromToken(JToken token) => token switch
    {
        JObject jObject => new ReadOnlyJsonObject(jObject.Properties().ToDictionary(p => p.Name, p => FromToken(p.Value))),
        JArray jArray => new ReadOnlyEquatableList<object?>(jArray.Select(FromToken)),
        JValue jValue => jValue.Value,
        _ => throw new JsonSerializationException($"A {token.Type} is not a JSON value.")
    };

    private sealed class Converter : JsonConverter<ReadOnlyJsonObject>
    {
        public override void WriteJson(JsonWriter writer, ReadOnlyJsonObject? value, JsonSerializer serializer) =>
            serializer.Serialize(writer, value?._values);

        public override ReadOnlyJsonObject? ReadJson(JsonReader reader, Type objectType, ReadOnlyJsonObject? existingValue,
            bool hasExistingValue, JsonSerializer serializer) => Read(reader);
    }
}
