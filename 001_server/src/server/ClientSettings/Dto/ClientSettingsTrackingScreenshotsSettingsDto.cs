/*
 * Screenshot capture options for clients. Mode, image format, quality, resolution scale and
 * interval are nullable, so each can be absent. Separate process whitelist and blacklist arrays
 * apply to screenshots, apart from the general tracking lists.
 */
using Oblatix.CyveTor.Shared.Screenshots.Image;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

#nullable disable

public class ClientSettingsTrackingScreenshotsSettingsDto
{
	public ClientSettingsScreenCaptureMode? CaptureMode { get; set; }
	public ImageFormat? Format                          { get; set; }
	public int? Quality                                 { get; set; }
	public int? ResolutionScale                         { get; set; }
	public int? Interval                                { get; set; }
	public bool? DoNotObserveApplicationChange          { get; set; }
	public bool? TooltipDisplay                         { get; set; }
	public string[] ProcessWhitelist                    { get; set; }
	public string[] ProcessBlacklist                    { get; set; }
}
