/*
 * Zoom setting with a single nullable flag for remembering the range.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

#nullable disable

public class ClientSettingsZoomDto
{
	public bool? RememberRange { get; set; }
}
