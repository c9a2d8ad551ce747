/*
 * Builds the screenshot answers a tracker gets for one device, in two forms. A listing adds an
 * updates link only when an update timestamp is known. A thumbnail answer links back to thumbnail
 * generation and carries no timestamp.
 */
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Resources.V3;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// A device's screenshots: a listing (with the timestamp to ask for the next updates by) or the screenshots whose
/// thumbnails were asked for.
/// </summary>
public class V3ScreenshotListResource
{
    public string EnvironmentId { get; set; } = "";
    public V3ScreenshotResource[] Screenshots { get; set; } = [];
    public string? UpdatedTimestamp { get; set; }
    public V3Link[] Links { get; set; } = [];

    /// <summary>
    /// A null screenshot array becomes an empty one. With updatedTimestamp "abc" the links are self
    /// plus the updates URI built from that same "abc"; without a timestamp the only link is self.
    /// </summary>
    public static V3ScreenshotListResource CreateListScreenshots(IUris uris, string environmentId, V3ScreenshotResource[]? screenshots, string? updatedTimestamp) =>
        new()
        {
            EnvironmentId = environmentId,
            Screenshots = screenshots ?? [],
            UpdatedTimestamp = updatedTimestamp,
            Links = updatedTimestamp == null
                ? [V3Link.Create(Relations.Self, uris.ListScreenshots(environmentId))]
                : [V3Link.Create(Relations.Self, uris.ListScreenshots(environmentId)), V3Link.Create(Relations.ListScreenshotsUpdates, uris.ListScreenshotsUpdates(environmentId, updatedTimestamp))],
        };

    public static V3ScreenshotListResource CreateGenerateThumbnails(IUris uris, string environmentId, V3ScreenshotResource[]? screenshots) =>
        new()
        {
            EnvironmentId = environmentId,
            Screenshots = screenshots ?? [],
            Links = [V3Link.Create(Relations.Self, uris.GenerateScreenshotThumbnails(environmentId))],
        };
}
