/*
 * Builds last-used records for API tokens and API clients, leaving Timestamp null and
 * UpdatedUtcTime at default(DateTime).
 */
using System;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;

/// <summary>
/// Last-used bookkeeping for API tokens and API clients. Row identity = <c>Type + TargetId</c>.
/// </summary>
public record ApiUsage(
    string Type,
    string TargetId,
    int? UserId,
    DateTime LastUsedUtcTime,
    RandomSequence? Timestamp,
    DateTime UpdatedUtcTime)
{
    /// <summary>
    /// Tags the row "token" and keeps the token's UserId; the Id is asserted non-null because it
    /// becomes TargetId.
    /// </summary>
    public static ApiUsage CreateForToken(ApiToken token, DateTime lastUsedUtcTime) =>
        new("token", token.Id.MustNotBeNull("token.Id"), token.UserId, lastUsedUtcTime, null, default);

    /// <summary>
    /// Client rows carry no user, so UserId is null; clientId is used as given, unchecked.
    /// </summary>
    public static ApiUsage CreateForClient(string clientId, DateTime lastUsedUtcTime) =>
        new("client", clientId, null, lastUsedUtcTime, null, default);
}
