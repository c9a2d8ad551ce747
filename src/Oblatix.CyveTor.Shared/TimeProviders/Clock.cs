/*
 * Gives the local time and time zone of the wrapped TimeProvider; System uses the machine's.
 */
namespace Oblatix.CyveTor.Shared.TimeProviders;

public class Clock(TimeProvider timeProvider)
{
    public static Clock System { get; } = new(TimeProvider.System);

    public DateTimeOffset Now() => timeProvider.GetLocalNow();

    public TimeZoneInfo TimeZone() => timeProvider.LocalTimeZone;
}
