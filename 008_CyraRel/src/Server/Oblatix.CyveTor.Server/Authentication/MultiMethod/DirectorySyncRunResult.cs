/*
 * Times and error of one sync run; WroteNoUser holds unless a completion is at or after the
 * attempt.
 */
using System;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public record DirectorySyncRunResult(
    DateTime? CompletedUtcTime,
    DateTime AttemptUtcTime,
    string? Error)
{
    public bool WroteNoUser => CompletedUtcTime == null || AttemptUtcTime > CompletedUtcTime.Value;
}
