/*
 * Flattens a stored API token into an immutable UI record, along with the owning user's display
 * name and last-use time. Each UTC DateTime becomes a UTC DateTimeOffset so the client receives
 * explicit offsets.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Developer.ApiTokens;

public record ApiTokenModel(
    string TokenId,
    string Name,
    int UserId, 
    string UserDisplayName,
    string CreatedBy,
    DateTimeOffset CreatedTime,
    DateTimeOffset? LastUsedTime,
    DateTimeOffset? ExpiresTime)
{
    /// <summary>
    /// TokenId goes through MustNotBeNull, while the last-used and expiry times map null to null
    /// through the ?. operator.
    /// </summary>
    public static ApiTokenModel Create(ApiToken token, string userDisplayName, DateTime? lastUsedUtcTime) => new(
        TokenId: token.Id.MustNotBeNull(),
        Name: token.Name,
        UserId: token.UserId,
        UserDisplayName: userDisplayName,
        CreatedBy: token.CreatedBy.Name,
        CreatedTime: token.CreatedUtcTime.ToUtcDateTimeOffset(),
        LastUsedTime: lastUsedUtcTime?.ToUtcDateTimeOffset(),
        ExpiresTime: token.ExpiresUtcTime?.ToUtcDateTimeOffset());
}
