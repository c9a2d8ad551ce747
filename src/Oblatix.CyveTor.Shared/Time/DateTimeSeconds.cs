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
        Value = new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);
    }

    public DateTime Value { get; }

    public static implicit operator DateTimeSeconds(DateTime value) => new(value);

    public static explicit operator DateTime(DateTimeSeconds value) => value.Value;

    public DateTime ToDateTime() => Value;

    public static bool operator <(DateTimeSeconds left, DateTimeSeconds right) => left.Value < right.Value;

    public static bool operator >(DateTimeSeconds left, DateTimeSeconds right) => left.Value > right.Value;

    public override string ToString() => Value.ToString("s", CultureInfo.InvariantCulture);

    private sealed class DateTimeSecondsJsonConverter : JsonConverter<DateTimeSeconds>
    {
        public override void WriteJson(JsonWriter writer, DateTimeSeconds value, JsonSerializer serializer) =>
            writer.WriteValue(value.Value.ToString("O", CultureInfo.InvariantCulture));

        public override DateTimeSeconds ReadJson(JsonReader reader, Type objectType, DateTimeSeconds existingValue, bool hasExistingValue,
            JsonSerializer serializer) =>
            reader.Value is DateTime dateTime
                ? dateTime
                : DateTime.Parse((string)reader.Value!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }
}
