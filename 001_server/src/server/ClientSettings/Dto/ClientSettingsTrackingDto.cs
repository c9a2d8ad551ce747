/*
 * Groups the tracking settings sent to clients. Scalar options are nullable so each one can be
 * absent, and tracking lists, schedule and screenshots are nested DTOs. Unlike its sibling DTO
 * classes it is a record, so two instances compare equal when their members are equal.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

#nullable disable

public record ClientSettingsTrackingDto
{
	public bool? TrackWindowTitles              { get; set; }
	public ClientSettingsTrackingTrackingListDto TrackingLists { get; set; }
	public ClientSettingsTrackingScheduleDto Schedule        { get; set; }
	public bool? AllowOffTheRecord              { get; set; }
	public bool? TrackPrivateBrowsing           { get; set; }
	public int? AwayWhenInactiveFor             { get; set; }
	public bool? TreatSoundAsActive             { get; set; }
	public bool? TreatMicrophoneAsActive        { get; set; }
	public bool? ObserveApplicationPreventingSleep { get; set; }
	public int? MinActivityDuration             { get; set; }
	public bool? TrackFavicons                  { get; set; }
	public ClientSettingsTrackingScreenshotsDto Screenshots  { get; set; }
	public bool? ShowOvernightInactivity        { get; set; }
	public bool? ShowAwayViewAlwaysAfterUnlock  { get; set; }
	public bool? AllowDeleteTrackedDataAndScreenshots { get; set; }
}
