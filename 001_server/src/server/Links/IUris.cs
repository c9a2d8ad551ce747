/*
 * Declares methods that build link strings for server resources: home, timelines and their
 * sub-resources by timelineKey, environments and screenshots by environmentId, plus client state,
 * token, client settings and tag combination lists.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Links;

public interface IUris
{
    string Home();
    string Timelines();
    string Timeline(string timelineKey);

    string TimelineChanges(string timelineKey);

    string TimelineActivities(string timelineKey);

    string TimelineActivityUpdates(string timelineKey);

    /// <summary>
    /// Takes a time window and a RandomSequence marker, while ListScreenshotsUpdates takes its
    /// marker as a plain string.
    /// </summary>
    string TimelineUpdatedActivities(string timelineKey, DateTime fromTime, DateTime toTime, RandomSequence updatedAfterTimestamp);

    string TimelineProperties(string timelineKey);

    string TagCombinationList();
    string ClientState();
    string Token();
    string Environments();
    string Environment(string environmentId);
    string Screenshots();
    string ScreenshotsEnvironment(string environmentId);
    string ScreenshotsByQuery(string environmentId);
    string ListScreenshots(string environmentId);
    string ListScreenshotsUpdates(string environmentId, string updatedAfterTimestamp);
    string Screenshot(string environmentId, string fileName);
    string GenerateScreenshotThumbnails(string environmentId);
    string ClientSettings();
    string AvailableTagcombinationList();
}
