namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Password;

/// <summary>
/// FailureCount is a byte, so it can hold at most 255 failures.
/// </summary>
public readonly record struct AttemptEntry(long LastFailureTimestamp, byte FailureCount);
