/*
 * Builds the relative day-view link for a date and a tag timeline, escaping the timeline key for
 * the query string.
 */
namespace Oblatix.CyveTor.Server.ServerTagging;

public static class DayViewUrlHelper
{
	public static string Create(DateOnly date, string tagTimelineKey)
	{
		var culture = System.Globalization.CultureInfo.InvariantCulture;
		return
			$"private/personal/day-view?dayDate={date.ToString("O", culture)}&timelineKey={Uri.EscapeDataString(tagTimelineKey)}&displayType=timeline";
	}
}
