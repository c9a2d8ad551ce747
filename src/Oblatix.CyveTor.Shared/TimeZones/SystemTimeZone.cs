namespace Oblatix.CyveTor.Shared.TimeZones;

/// <summary>
/// A time zone the system knows, by its IANA id.
/// </summary>
public record SystemTimeZone(string IanaId, string DisplayName);
