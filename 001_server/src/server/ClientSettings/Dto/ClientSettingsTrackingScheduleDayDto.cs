/*
 * Describes one schedule day as a day-of-week number with its enabled time windows.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

#nullable disable

public class ClientSettingsTrackingScheduleDayDto
{
	public int DayOfWeek { get; set; }
	public ClientSettingsTrackingScheduleDayTrackingEnabledDto[] TrackingEnabled { get; set; }
}
