namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// The error codes of refused timeline updates.
/// </summary>
public static class TimelineConcurrencyErrorCodes
{
    public const string InvalidTimestamp = "Timeline/InvalidTimestamp";
}
