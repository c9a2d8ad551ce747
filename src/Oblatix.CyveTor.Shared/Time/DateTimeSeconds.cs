/*
 * Wraps a DateTime cut down to whole seconds, compared by value and read and written as JSON
 * through its own Newtonsoft converter.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// A point in time to the second, written as an ISO 8601 date and time.
/// </summary>
[JsonConverter(typeof(DateTimeSecondsJsonConverter))]
public readonly record struct DateTimeSeconds
{
    public DateTimeSeconds(DateTime value)
    {
        // Drops the fraction of a second and keeps Kind: 10:15:30.999 becomes 10:15:30.
        Value = new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);
    }

    public DateTime Value { get; }

    public static implicit operator DateTimeSeconds(DateTime value) => new(value);

    public static explicit operator DateTime(DateTimeSeconds value) => value.Value;

    public DateTime ToDateTime() => Value;

    public static bool operator <(DateTimeSeconds left, DateTimeSeconds right) => left.Value < right.Value;

    public static bool operator >(DateTimeSeconds left, DateTimeSeconds right) => left.Value > right.Value;

    /// <summary>
    /// The "s" format carries no zone, while JSON uses "O", which keeps Kind (a trailing Z for UTC,
    /// an offset for Local).
    /// </summary>
    public override string ToString() => Value.ToString("s", CultureInfo.InvariantCulture);

    // Not a JsonConverter<DateTimeSeconds>: that one is also handed the nulls of DateTimeSeconds? and cannot give null.
    private sealed class DateTimeSecondsJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(DateTimeSeconds) || objectType == typeof(DateTimeSeconds?);

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) =>
            writer.WriteValue(((DateTimeSeconds)value!).Value.ToString("O", CultureInfo.InvariantCulture));

        /// <summary>
        /// Null reads as null. A DateTime token, which Newtonsoft's own date parsing gives, and a
        /// string parsed with its Kind kept are both cut to whole seconds by the conversion.
        /// </summary>
        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer) =>
            reader.Value switch
            {
                null => null,
                DateTime dateTime => (DateTimeSeconds)dateTime,
                var text => (DateTimeSeconds)DateTime.Parse((string)text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            };
    }
}
