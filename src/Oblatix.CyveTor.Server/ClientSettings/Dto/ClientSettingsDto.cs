namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

/// <summary>
/// The trackers' settings, as JSON: server, paths, licensing, tracking, tagging and zoom.
/// </summary>
public class ClientSettingsDto
{
    public ClientSettingsServerDto? Server { get; set; }
    public ClientSettingsPathsDto? Paths { get; set; }
    public ClientSettingsLicensingDto? Licensing { get; set; }
    public ClientSettingsTrackingDto? Tracking { get; set; }
    public ClientSettingsTaggingDto? Tagging { get; set; }
    public ClientSettingsZoomDto? Zoom { get; set; }
}
