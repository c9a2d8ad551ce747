/*
 * Holds the stored form of an API usage, builds and splits its "type/targetId" id, and converts to
 * and from ApiUsage.
 */
using System.Text.Json.Serialization;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;

public record ApiUsageDocument(
    string Type,
    string TargetId,

    int? UserId,
    DateTime LastUsedUtcTime,

    RandomSequence Timestamp,
    DateTime UpdatedUtcTime
)
{
    public static string CreateId(string type, string targetId) => type + "/" + targetId;
    public static (string type, string targetId) ParseId(string id)
    {
        // Without a '/', IndexOf returns -1 and the slice below throws. A type containing '/'
        // would split in the wrong place.
        var index = id.IndexOf('/');
        var type = id[..index];
        var targetId = id[(index + 1)..];

        return (type, targetId);
    }

    public static ApiUsageDocument Create(ApiUsage usage)
    {
        return new(usage.Type, usage.TargetId, usage.UserId, usage.LastUsedUtcTime, usage.Timestamp, usage.UpdatedUtcTime);
    }
    public ApiUsage CreateApiUsage()
    {
        // SpecifyKind marks both times as UTC without changing their ticks.
        return new(Type, TargetId, UserId, DateTime.SpecifyKind(LastUsedUtcTime,  DateTimeKind.Utc), Timestamp, DateTime.SpecifyKind(UpdatedUtcTime, DateTimeKind.Utc));
    }
}
