/*
 * Settings record choosing which requests get logged: a switch for all debug requests plus
 * optional lists of addresses, device names, environment ids and paths; Default turns the switch
 * off and leaves every list null.
 */
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Logging;

public record RequestLoggingSettings(
    bool LogAllDebugRequests,
    string[]? Addresses,
    string[]? DeviceNames,
    string[]? EnvironmentIds,
    string[]? Paths)
{
    public static RequestLoggingSettings Default { get; } = new(
        LogAllDebugRequests: false,
        Addresses: null,
        DeviceNames: null,
        EnvironmentIds: null,
        Paths: null);

    /// <summary>
    /// Record equality compares the array fields by reference, so snapshots with identical lists
    /// would differ; this compares each list by content instead.
    /// </summary>
    public bool AreEqualTo(RequestLoggingSettings other)
    {
        if (ReferenceEquals(this, other))
            return true;

        return
            LogAllDebugRequests == other.LogAllDebugRequests &&
            Addresses.NullableSequenceEqual(other.Addresses) &&
            DeviceNames.NullableSequenceEqual(other.DeviceNames) &&
            EnvironmentIds.NullableSequenceEqual(other.EnvironmentIds) &&
            Paths.NullableSequenceEqual(other.Paths);
    }
}
