namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

/// <summary>
/// The server part of a tracker's legacy settings: where it publishes, as whom, and which timelines and screenshots.
/// </summary>
public class CyveTorSettingsServer
{
    public string Url { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public bool PublishScreenshots { get; set; }
    public CyveTorSettingsServerPublishedTimeline[]? PublishedTimelines { get; set; }
}
