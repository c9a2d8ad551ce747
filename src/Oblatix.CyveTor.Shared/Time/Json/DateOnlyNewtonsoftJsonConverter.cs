/*
 * Serializes DateOnly and DateOnly? for Newtonsoft.Json, writing yyyy-MM-dd and reading that form,
 * fuller date-time strings, and date tokens the reader has already parsed.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.Time.Json;

/// <summary>
/// Writes <see cref="DateOnly"/> (and <c>DateOnly?</c>) as an ISO 8601 date string <c>yyyy-MM-dd</c> and reads it back.
/// </summary>
public class DateOnlyNewtonsoftJsonConverter : JsonConverter
{
    private const string Format = "yyyy-MM-dd";

    public override bool CanConvert(Type objectType) => objectType == typeof(DateOnly) || objectType == typeof(DateOnly?);

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        // A null DateOnly? is written as JSON null.
        if (value is DateOnly date)
            writer.WriteValue(date.ToString(Format, CultureInfo.InvariantCulture));
        else
            writer.WriteNull();
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        switch (reader.Value)
        {
            // Null and the empty string read as null only for DateOnly?; for DateOnly, null
            // reaches the default case and throws.
            case null when objectType == typeof(DateOnly?):
                return null;
            case string text when text.Length == 0 && objectType == typeof(DateOnly?):
                return null;
            case string text:
                // Other strings fall back to a full parse and take the date as written: a UTC time
                // of 23:30 keeps its own day, since RoundtripKind leaves it in UTC rather than
                // converting it to local time.
                return DateOnly.TryParseExact(text, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                    ? date
                    : DateOnly.FromDateTime(DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
            case DateTime dateTime:
                return DateOnly.FromDateTime(dateTime);
            // Takes the date at the value's own offset, not the UTC date.
            case DateTimeOffset dateTimeOffset:
                return DateOnly.FromDateTime(dateTimeOffset.DateTime);
            default:
                // Any other token, such as a number, throws.
                throw new JsonSerializationException($"Unexpected token {reader.TokenType} when reading a date at '{reader.Path}'.");
        }
    }
}
