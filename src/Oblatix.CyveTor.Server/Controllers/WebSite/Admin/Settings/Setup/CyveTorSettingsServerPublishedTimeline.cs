namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

/// <summary>
/// A timeline a tracker publishes, in its legacy settings: the timeline type and where the timeline is at home.
/// </summary>
public class CyveTorSettingsServerPublishedTimeline
{
    public string? TimelineType { get; set; }
    public string? TimelineHome { get; set; }
}
