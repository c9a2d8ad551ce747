/*
 * Builds the relative day-view link for a date (yyyy-MM-dd) and timeline key, URL-escaping the key
 * and using timeline display.
 */
using System.Globalization;

namespace Oblatix.CyveTor.Server.ServerTagging
{
    public static class DayViewUrlHelper
    {
        public static string Create(DateOnly date, string tagTimelineKey)
        {
            return $"private/personal/day-view?dayDate={date.ToString("O", CultureInfo.InvariantCulture)}&timelineKey={Uri.EscapeDataString(tagTimelineKey)}&displayType=timeline";
        }
    }
}
