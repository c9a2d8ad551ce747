namespace Oblatix.CyveTor.Shared.Helpers;

public static class DateTimeExtensions
{
    public static DateOnly ToDateOnly(this DateTime value) => DateOnly.FromDateTime(value);

    public static DateOnly ToDateOnly(this DateTimeOffset value) => DateOnly.FromDateTime(value.DateTime);

    /// <summary>
    /// The UTC time (of any kind) as a time with offset zero.
    /// </summary>
    public static DateTimeOffset ToUtcDateTimeOffset(this DateTime utcTime) => new(DateTime.SpecifyKind(utcTime, DateTimeKind.Utc));
}
