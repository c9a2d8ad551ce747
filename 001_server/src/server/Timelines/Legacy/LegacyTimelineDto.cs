/*
 * Holds one stored legacy timeline record that links a legacy id to a current timeline's key and
 * publish key.
 */
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Timelines.Legacy
{
    public class LegacyTimelineDto
    {
        public string LegacyTimelineId { get; private set; }
        public string TimelineKey { get; private set; }
        public string PublishKey { get; private set; }

        /// <summary>
        /// Values are fixed here, because the private setters allow no change from outside the
        /// class.
        /// </summary>
        public LegacyTimelineDto(string legacyTimelineId, string timelineKey, string publishKey)
        {
            LegacyTimelineId = legacyTimelineId;
            TimelineKey = timelineKey;
            PublishKey = publishKey;
        }
    }
}
