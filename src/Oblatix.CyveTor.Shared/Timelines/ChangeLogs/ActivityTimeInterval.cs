using System.Globalization;

namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

/// <summary>
/// When an activity ran, kept in its entity values as the field "interval": an ISO 8601 interval "start/end".
/// </summary>
public record ActivityTimeInterval(DateTime Start, DateTime End)
{
    public const string FieldName = "interval";

    /// <summary>
    /// The interval, or null where it does not end after it starts.
    /// </summary>
    public static ActivityTimeInterval? CreateValidOrNull(DateTime start, DateTime end) => end > start ? new(start, end) : null;

    public static ActivityTimeInterval? Parse(object? fieldValue)
    {
        var parts = (fieldValue as string)?.Split('/');
        return parts is [var start, var end]
            ? CreateValidOrNull(DateTime.Parse(start, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                DateTime.Parse(end, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind))
            : null;
    }

    public KeyValuePair<string, object?> CreateFieldValue() =>
        new(FieldName, Start.ToString("O", CultureInfo.InvariantCulture) + "/" + End.ToString("O", CultureInfo.InvariantCulture));
}
