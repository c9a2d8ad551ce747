/*
 * One enabled tracking window, with start and end stored as strings.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

#nullable disable

public class ClientSettingsTrackingScheduleDayTrackingEnabledDto
{
	public string StartTimeOfDay { get; set; }
	public string EndTimeOfDay { get; set; }
}
