/*
 * Tracking schedule whose days sit in a public field, not a property.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

#nullable disable

public class ClientSettingsTrackingScheduleDto
{
	public ClientSettingsTrackingScheduleDayDto[] Days;
}
