namespace Oblatix.CyveTor.Server.Screenshots;

/// <summary>
/// The screenshots a user's device has uploaded: the device's store id (its folder), the sequence number and time
/// of its latest screenshot.
/// </summary>
public record ScreenshotDocument(string UserId, string EnvironmentId, string StorageId, long Sequence, DateTimeOffset LastTime)
{
    public static string CreateId(string userId, string environmentId) => userId + "/" + environmentId;
}
