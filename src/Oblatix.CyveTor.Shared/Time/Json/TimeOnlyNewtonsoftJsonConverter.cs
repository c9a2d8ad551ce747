using System.Globalization;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.Time.Json;

/// <summary>
/// Writes <see cref="TimeOnly"/> (and <c>TimeOnly?</c>) as an ISO 8601 time string <c>HH:mm:ss</c> (with fractions of
/// a second when it has them) and reads it back, also without seconds (<c>HH:mm</c>).
/// </summary>
public class TimeOnlyNewtonsoftJsonConverter : JsonConverter
{
    private static readonly string[] Formats = ["HH:mm:ss.FFFFFFF", "HH:mm:ss", "HH:mm"];

    public override bool CanConvert(Type objectType) => objectType == typeof(TimeOnly) || objectType == typeof(TimeOnly?);

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value is TimeOnly time)
            writer.WriteValue(time.ToString(Formats[0], CultureInfo.InvariantCulture));
        else
            writer.WriteNull();
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        switch (reader.Value)
        {
            case null when objectType == typeof(TimeOnly?):
                return null;
            case string text when text.Length == 0 && objectType == typeof(TimeOnly?):
                return null;
            case string text:
                return TimeOnly.ParseExact(text, Formats, CultureInfo.InvariantCulture);
            case DateTime dateTime:
                return TimeOnly.FromDateTime(dateTime);
            default:
                throw new JsonSerializationException($"Unexpected token {reader.TokenType} when reading a time at '{reader.Path}'.");
        }
    }
}
