/*
 * Record for a stored API token, holding the hash of its value, never the value itself.
 */
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public record ApiToken (
    string Id,
    string ValueHash,
    int UserId,
    string Name,
    CreatedByStamp CreatedBy,
    DateTime CreatedUtcTime,
    DateTime? ExpiresUtcTime,
    RandomSequence Timestamp,
    DateTime UpdatedUtcTime) {

    /// <summary>
    /// A null expiry makes the lifted comparison false, so such a token never expires; a token
    /// expiring exactly at utcNow counts as expired.
    /// </summary>
    public bool IsExpired (DateTime utcNow) => ExpiresUtcTime <= utcNow;

}
