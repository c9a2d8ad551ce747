/*
 * Supplies timeline activities from Google Calendar. It reads the configured calendar ids from the
 * app settings snapshot, fetches events for the requested window through DataAccessApi, and maps
 * each event to an ExternalSourceActivity under a group built from its calendar's id, title and
 * color.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;
using CyveTor.Server.Plugins.GoogleCalendar.Settings;


namespace CyveTor.Server.Plugins.GoogleCalendar.DataAccess;

public class ActivityReader(DataAccessApi dataAccessApi, GlobalAppSettings globalAppSetting)
	: IExternalSourceActivityReader
{
	private readonly DataAccessApi _dataAccessApi = dataAccessApi;
	private readonly GlobalAppSettings _globalAppSetting = globalAppSetting;

	public async Task<ExternalSourceActivity[]> GetActivitiesAsync(Timeline timeline, DateTime fromLocalTime,
		DateTime toLocalTime, CancellationToken cancellationToken)
	{
		var calendarIds = _globalAppSetting.GetSnapshot().GetGoogleCalendarSettings();
		var calendarGroups = await _dataAccessApi.GetCalendarEventsAsync(fromLocalTime, toLocalTime, calendarIds)
			.ConfigureAwait(false);

		// ToArray consumes the local iterator at once, so all mapping finishes before the method
		// returns.
		return CreateActivities().ToArray();

		IEnumerable<ExternalSourceActivity> CreateActivities()
		{
			foreach (var calendarGroup in calendarGroups)
			{
				var group = new ExternalSourceGroup(calendarGroup.Id, calendarGroup.Title,
					calendarGroup.Color.ToRgbString());
				foreach (var calendarEvent in calendarGroup.CalendarEvents)
				{
					// Events that only touch the window are skipped; for a 9:00–17:00 window, an
					// 8:00–9:00 event and a 17:00–18:00 event are both dropped.
					if (calendarEvent.EndTime.DateTime == fromLocalTime ||
					    calendarEvent.StartTime.DateTime == toLocalTime)
					{
						continue;
					}

					// The id joins the calendar id and the event id with a semicolon, and a
					// missing summary falls back to the calendar title.
					var activity = new ExternalSourceActivity(
							$"{calendarGroup.Id};{calendarEvent.Id}",
							group,
							calendarEvent.Summary ?? calendarGroup.Title,
							calendarEvent.Description,
							calendarEvent.StartTime,
							calendarEvent.EndTime
						);
					yield return activity;
				}
			}
		}
	}
}
