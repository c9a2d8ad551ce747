using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;

/// <summary>
/// CyveTor Server-managed audit information about an API usage, either a personal API
/// token or an OAuth client.
/// </summary>
/// <param name="Type">API usage type.</param>
/// <param name="TargetId">Used usage id, token id or OAuth client id.</param>
/// <param name="UserId">Tokens belong to users; client usages have no user.</param>
/// <param name="LastUsedUtcTime">Timestamp of the request that used the usage.</param>
/// <param name="Timestamp">CyveTor Server storage timestamp.</param>
/// <param name="UpdatedUtcTime">CyveTor Server storage update time.</param>
public record ApiUsage(
    string Type,
    string TargetId,
    int? UserId,
    DateTime LastUsedUtcTime,
    RandomSequence? Timestamp,
    DateTime UpdatedUtcTime)
{
    /// <summary>
    /// Creates an audit record for a personal API token.
    /// </summary>
    public static ApiUsage CreateForToken(ApiToken token, DateTime lastUsedUtcTime) =>
        new("token", token.Id.MustNotBeNull(), token.UserId, lastUsedUtcTime, null, default);

    /// <summary>
    /// Creates an audit record for an OAuth client.
    /// </summary>
    public static ApiUsage CreateForClient(string clientId, DateTime lastUsedUtcTime) =>
        new("client", clientId, null, lastUsedUtcTime, null, default);
}
