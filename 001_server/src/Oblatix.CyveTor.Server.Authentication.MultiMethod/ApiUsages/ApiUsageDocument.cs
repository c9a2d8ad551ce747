/*
 * ApiUsageDocument is the stored form of an ApiUsage, converting to and from it field for field.
 * Its id joins type and targetId with "/".
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;

public record ApiUsageDocument(string Type, string TargetId, int? UserId, DateTime LastUsedUtcTime, RandomSequence Timestamp, DateTime UpdatedUtcTime)
{
    public static string CreateId(string type, string targetId)
    {
        return type + "/" + targetId;
    }

    public static (string Type, string TargetId) ParseId(string id)
    {
        // Splits at the first "/", so targetId may itself contain "/"; for example "key/a/b" gives
        // ("key", "a/b").
        var separatorIndex = id.IndexOf('/');
        return (id[..separatorIndex], id[(separatorIndex + 1)..]);
    }

    public static ApiUsageDocument Create(ApiUsage usage)
    {
        return new ApiUsageDocument(usage.Type, usage.TargetId, usage.UserId, usage.LastUsedUtcTime, usage.Timestamp, usage.UpdatedUtcTime);
    }

    public ApiUsage CreateApiUsage()
    {
        // Marks both times as UTC without shifting their values.
        return new ApiUsage(Type, TargetId, UserId, DateTime.SpecifyKind(LastUsedUtcTime, DateTimeKind.Utc), Timestamp, DateTime.SpecifyKind(UpdatedUtcTime, DateTimeKind.Utc));
    }
}
