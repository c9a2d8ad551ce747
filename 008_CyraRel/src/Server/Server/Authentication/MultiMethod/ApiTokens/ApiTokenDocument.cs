/*
 * Serializable record shape for a stored API token, converted to and from the ApiToken domain
 * object.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public record ApiTokenDocument(
    string Id,
    string ValueHash,
    int UserId,
    string Name,
    ApiTokenCreatedByDocument CreatedBy,
    DateTime CreatedUtcTime,
    DateTime? ExpiresUtcTime,
    RandomSequence? Timestamp,
    DateTime UpdatedUtcTime)
{
    public static ApiTokenDocument Create(ApiToken token)
    {
        return new ApiTokenDocument(
            token.Id,
            token.ValueHash,
            token.UserId,
            token.Name,
            new ApiTokenCreatedByDocument(token.CreatedBy.Id, token.CreatedBy.Name),
            token.CreatedUtcTime,
            token.ExpiresUtcTime,
            token.Timestamp,
            token.UpdatedUtcTime);
    }

    public ApiToken CreateApiToken()
    {
        // SpecifyKind marks stored times as UTC without shifting them, so tokens read back are
        // compared as UTC, as in the expiry check; a null expiry stays null.
        return new ApiToken(
            Id,
            ValueHash,
            UserId,
            Name,
            new CreatedByStamp(CreatedBy.Id, CreatedBy.Name),
            DateTime.SpecifyKind(CreatedUtcTime, DateTimeKind.Utc),
            ExpiresUtcTime is not null ? DateTime.SpecifyKind(ExpiresUtcTime.Value, DateTimeKind.Utc) : null,
            Timestamp,
            DateTime.SpecifyKind(UpdatedUtcTime, DateTimeKind.Utc));
    }
}
