/*
 * Wraps a TimeSpan truncated to whole seconds, with factories from seconds or hours. JSON and
 * ToString carry the whole number of seconds, and reading passes that number through FromSeconds,
 * so any fraction in the JSON is dropped.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// A duration to the second, written as its number of seconds.
/// </summary>
[JsonConverter(typeof(TimeSpanSecondsJsonConverter))]
public readonly record struct TimeSpanSeconds
{
    public TimeSpanSeconds(TimeSpan value)
    {
        // Truncates toward zero, because % keeps the dividend's sign: 2.9 s becomes 2 s and -1.5 s
        // becomes -1 s.
        Value = new TimeSpan(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond);
    }

    public TimeSpan Value { get; }

    public double TotalHours => Value.TotalHours;

    public static TimeSpanSeconds FromSeconds(double seconds) => new(TimeSpan.FromSeconds(seconds));

    public static TimeSpanSeconds FromHours(double hours) => new(TimeSpan.FromHours(hours));

    public static implicit operator TimeSpanSeconds(TimeSpan value) => new(value);

    public static explicit operator TimeSpan(TimeSpanSeconds value) => value.Value;

    public override string ToString() => ((long)Value.TotalSeconds).ToString(CultureInfo.InvariantCulture);

    private sealed class TimeSpanSecondsJsonConverter : JsonConverter<TimeSpanSeconds>
    {
        /// <summary>
        /// TotalSeconds is already whole after construction, so 1.5 hours writes 5400.
        /// </summary>
        public override void WriteJson(JsonWriter writer, TimeSpanSeconds value, JsonSerializer serializer) =>
            writer.WriteValue((long)value.Value.TotalSeconds);

        public override TimeSpanSeconds ReadJson(JsonReader reader, Type objectType, TimeSpanSeconds existingValue, bool hasExistingValue,
            JsonSerializer serializer) =>
            FromSeconds(Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture));
    }
}
