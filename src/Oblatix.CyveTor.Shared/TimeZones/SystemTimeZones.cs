namespace Oblatix.CyveTor.Shared.TimeZones;

public static class SystemTimeZones
{
    /// <summary>
    /// The time zones of the system, by IANA id (a Windows zone without one keeps its Windows id), in the system's order.
    /// </summary>
    public static SystemTimeZone[] Get() =>
        TimeZoneInfo.GetSystemTimeZones()
            .Select(zone => new SystemTimeZone(
                zone.HasIanaId || !TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var ianaId) ? zone.Id : ianaId,
                zone.DisplayName))
            .ToArray();
}
