namespace Oblatix.CyveTor.Shared.Time;

public static class DateOnlyExtensions
{
    /// <summary>
    /// The seconds from the Unix epoch to the start of the day, in UTC.
    /// </summary>
    public static long ToUnixTimestamp(this DateOnly date) =>
        new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).ToUnixTimeSeconds();
}
