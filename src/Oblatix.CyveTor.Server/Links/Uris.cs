/*
 * Builds absolute API addresses from the scheme, host and port of the current request plus its
 * path base, so links follow the address the client used. Methods build on each other, such as the
 * timeline and screenshot-environment paths. Each caller-supplied path segment or query value is
 * escaped with Uri.EscapeDataString.
 */
using System.Globalization;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Links;

/// <summary>
/// The addresses of the tracker API's resources, absolute, on the address the current request came to.
/// </summary>
public class Uris(IWebRequest webRequest) : IUris
{
    private string Api(string path) =>
        $"{webRequest.Url.GetLeftPart(UriPartial.Authority)}{webRequest.PathBase.TrimEnd('/')}/api{path}";

    private static string Escape(string value) => Uri.EscapeDataString(value);

    /// <summary>
    /// The round-trip "O" format keeps fractions of seconds and any offset. Its colons and any "+"
    /// are percent-encoded so they survive in the query.
    /// </summary>
    private static string Time(DateTime time) => Escape(time.ToString("O", CultureInfo.InvariantCulture));

    public string Home() => Api("");
    public string Timelines() => Api("/timelines");
    /// <summary>
    /// Escaping keeps a slash in the key inside one path segment.
    /// </summary>
    public string Timeline(string timelineKey) => Api($"/timelines/{Escape(timelineKey)}");
    public string TimelineChanges(string timelineKey) => Timeline(timelineKey) + "/changes";
    public string TimelineActivities(string timelineKey) => Timeline(timelineKey) + "/activities";
    public string TimelineActivityUpdates(string timelineKey) => Timeline(timelineKey) + "/activityUpdates";

    public string TimelineUpdatedActivities(string timelineKey, DateTime fromTime, DateTime toTime, RandomSequence updatedAfterTimestamp) =>
        Timeline(timelineKey) + $"/updatedActivities?fromTime={Time(fromTime)}&toTime={Time(toTime)}&updatedAfterTimestamp={updatedAfterTimestamp.Format()}";

    public string TimelineProperties(string timelineKey) => Timeline(timelineKey) + "/properties";
    public string TagCombinationList() => Api("/tagCombinationList");
    public string ClientState() => Api("/clientState");
    public string Token() => Api("/token");
    public string Environments() => Api("/environments");
    public string Environment(string environmentId) => Api($"/environments/{Escape(environmentId)}");
    public string Screenshots() => Api("/screenshots");
    public string ScreenshotsEnvironment(string environmentId) => Api($"/screenshots/{Escape(environmentId)}");
    public string ScreenshotsByQuery(string environmentId) => ScreenshotsEnvironment(environmentId) + "/byquery";
    public string ListScreenshots(string environmentId) => ScreenshotsEnvironment(environmentId) + "/list";

    /// <summary>
    /// The timestamp goes on as the only query parameter of the list address.
    /// </summary>
    public string ListScreenshotsUpdates(string environmentId, string updatedAfterTimestamp) =>
        ListScreenshots(environmentId) + "?updatedAfterTimestamp=" + Escape(updatedAfterTimestamp);

    /// <summary>
    /// The file name is escaped as a single segment after the environment path.
    /// </summary>
    public string Screenshot(string environmentId, string fileName) => ScreenshotsEnvironment(environmentId) + "/" + Escape(fileName);
    public string GenerateScreenshotThumbnails(string environmentId) => ScreenshotsEnvironment(environmentId) + "/generateThumbnails";
    public string ClientSettings() => Api("/clientSettings");
    public string AvailableTagcombinationList() => TagCombinationList() + "/available";
}
