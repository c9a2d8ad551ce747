/*
 * Holds two read-only lookups built by LegacyTimelineDatabase from the kept legacy records: one
 * from publish key to legacy id, and one from legacy id to record.
 */
using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.Timelines.Legacy
{
    internal class LegacyTimelineDatabaseCache
    {
        private readonly IReadOnlyDictionary<string, string> _legacyTimelineIdByTimelinePublishKey;
        private readonly IReadOnlyDictionary<string, LegacyTimelineDto> _timelineByLegacyTimelineId;

        /// <summary>
        /// Returns null for an unknown id, which GetTimelineAsync then treats as a plain timeline
        /// key.
        /// </summary>
        public LegacyTimelineDto? GetTimeline(string legacyTimelineId)
        {
            return _timelineByLegacyTimelineId.GetValueOrDefault(legacyTimelineId);
        }

        /// <summary>
        /// Returns null when no kept legacy record carries this publish key.
        /// </summary>
        public string? GetLegacyTimelineId(string timelinePublishKey)
        {
            return _legacyTimelineIdByTimelinePublishKey.GetValueOrDefault(timelinePublishKey);
        }

        public LegacyTimelineDatabaseCache(IReadOnlyDictionary<string, string> legacyTimelineIdByTimelinePublishKey,
                                           IReadOnlyDictionary<string, LegacyTimelineDto> timelineByLegacyTimelineId)
        {
            _legacyTimelineIdByTimelinePublishKey = legacyTimelineIdByTimelinePublishKey;
            _timelineByLegacyTimelineId = timelineByLegacyTimelineId;
        }
    }
}
