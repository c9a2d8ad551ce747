/*
 * Wrapper that nests the screenshot settings under a Settings member.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

#nullable disable

public class ClientSettingsTrackingScreenshotsDto
{
	public ClientSettingsTrackingScreenshotsSettingsDto Settings { get; set; }
}
