namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// The single instance key of a user's auto tag timeline, so that each user has one.
/// </summary>
public static class AutoTagTimelineKeyHelper
{
    public static string GetSingleInstanceKey(int userId) => $"autotag-{userId}";
}
