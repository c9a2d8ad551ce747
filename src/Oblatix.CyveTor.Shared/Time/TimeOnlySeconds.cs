/*
 * Wraps a TimeOnly cut down to whole seconds, so times within one second compare equal. JSON
 * carries HH:mm:ss: the nested converter writes ToString, and reading parses the text back through
 * the implicit conversion.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// A time of day to the second, written as HH:mm:ss.
/// </summary>
[JsonConverter(typeof(TimeOnlySecondsJsonConverter))]
public readonly record struct TimeOnlySeconds
{
    public TimeOnlySeconds(TimeOnly value)
    {
        // Drops the sub-second ticks: 10:15:30.75 has 0.75 s of ticks past the second, which the
        // modulo removes, giving 10:15:30.
        Value = new TimeOnly(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond);
    }

    public TimeOnly Value { get; }

    public static implicit operator TimeOnlySeconds(TimeOnly value) => new(value);

    public static explicit operator TimeOnly(TimeOnlySeconds value) => value.Value;

    /// <summary>
    /// The seconds since midnight.
    /// </summary>
    public double ToTimeSpanSeconds() => Value.ToTimeSpan().TotalSeconds;

    public override string ToString() => Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    private sealed class TimeOnlySecondsJsonConverter : JsonConverter<TimeOnlySeconds>
    {
        public override void WriteJson(JsonWriter writer, TimeOnlySeconds value, JsonSerializer serializer) => writer.WriteValue(value.ToString());

        /// <summary>
        /// Parses leniently rather than by exact format, and the implicit conversion then truncates
        /// any fraction of a second in the text.
        /// </summary>
        public override TimeOnlySeconds ReadJson(JsonReader reader, Type objectType, TimeOnlySeconds existingValue, bool hasExistingValue,
            JsonSerializer serializer) =>
            TimeOnly.Parse(Convert.ToString(reader.Value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture);
    }
}
