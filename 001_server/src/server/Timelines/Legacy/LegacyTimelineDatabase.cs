/*
 * Maps legacy timeline ids to current timelines through a lazily built in-memory cache. The cache
 * is built from every timeline the timeline service returns and every stored legacy record.
 * Records whose publish key still matches a timeline are kept, and the rest are deleted from
 * storage. Both lookups read through this cache, and GetTimelineAsync drops and rebuilds it when a
 * cached record no longer matches the live timeline.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Timelines.Legacy
{
    public class LegacyTimelineDatabase : IDocumentDatabase
    {
        private readonly DocumentDatabase _documentDatabase;
        private readonly ITimelineService _timelineService;

        /// <summary>
        /// Guards only the write in ClearCache; building the cache is serialized by the async lock
        /// instead.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Null until first use and after ClearCache; it is replaced as a whole and never edited in
        /// place.
        /// </summary>
        private LegacyTimelineDatabaseCache? _cache;
        private readonly AsyncLock _asyncLock = new AsyncLock();

        public LegacyTimelineDatabase(DocumentDatabase documentDatabase, ITimelineService timelineService)
        {
            _documentDatabase = documentDatabase;
            _timelineService = timelineService;
        }

        public async Task<string?> GetLegacyTimelineIdAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            var cache = await EnsureCacheCreatedAsync(cancellationToken).ConfigureAwait(false);

            return cache.GetLegacyTimelineId(timelinePublishKey);
        }

        /// <summary>
        /// Accepts either a legacy id or a plain timeline key: for a legacy id L whose record has
        /// TimelineKey K, the service is asked for K, while an unknown id is passed to the service
        /// unchanged as the key.
        /// </summary>
        public async Task<Timeline?> GetTimelineAsync(string timelineIdOrKey, CancellationToken cancellationToken)
        {
            var cache = await EnsureCacheCreatedAsync(cancellationToken).ConfigureAwait(false);
            var legacyTimeline = cache.GetTimeline(timelineIdOrKey);
            var timeline = await _timelineService.GetTimelineAsync(legacyTimeline?.TimelineKey ?? timelineIdOrKey, cancellationToken).ConfigureAwait(false);

            if (legacyTimeline != null)
            {
                // A missing timeline or a changed publish key means the cached record is stale, so
                // the cache is dropped and the lookup is repeated against a rebuilt one.
                if (timeline == null || timeline.PublishKey != legacyTimeline.PublishKey)
                {
                    ClearCache();

                    return await GetTimelineAsync(timelineIdOrKey, cancellationToken).ConfigureAwait(false);
                }
            }

            return timeline;
        }

        public void ClearCache()
        {
            lock (_syncRoot)
                _cache = null;
        }

        private async Task<LegacyTimelineDatabaseCache> EnsureCacheCreatedAsync(CancellationToken cancellationToken)
        {
            // Fast path without the lock; the second read inside the lock stops two callers that
            // both saw null from building the cache twice.
            var cache = _cache;

            if (cache == null)
            {
                using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
                {
                    cache = _cache;

                    if (cache == null)
                    {
                        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
                        var timelinePublishKeys = timelines.ToHashSet(t => t.PublishKey);
                        var legacyTimelines = await _documentDatabase.GetAsync<LegacyTimelineDto>(DocumentQuery.All, cancellationToken)
                                                                     .ToArrayAsync(cancellationToken).ConfigureAwait(false);

                        // ToDictionary throws if two kept records share a legacy id, and the next
                        // dictionary throws if two share a publish key.
                        var timelineByLegacyTimelineId = legacyTimelines
                                                        .Where(lg => timelinePublishKeys.Contains(lg.PublishKey))
                                                        .ToDictionary(t => t.LegacyTimelineId);

                        var legacyTimelineIdByTimelinePublishKey = timelineByLegacyTimelineId.Values.ToDictionary(t => t.PublishKey, t => t.LegacyTimelineId);

                        // A length mismatch means some records were filtered out because their
                        // publish key matched no timeline; they are deleted by TimelineKey, which
                        // Configure sets as the document id.
                        if (legacyTimelines.Length != timelineByLegacyTimelineId.Count)
                        {
                            // Clean
                            var legacyTimelineIdsToDelete = legacyTimelines.Where(lt => !timelineByLegacyTimelineId.ContainsKey(lt.LegacyTimelineId))
                                                                           .Select(lt => lt.TimelineKey)
                                                                           .ToArray();
                            await _documentDatabase.DeleteAsync<LegacyTimelineDto>(DocumentQuery.All.WithIds(legacyTimelineIdsToDelete), cancellationToken).ConfigureAwait(false);
                        }

                        cache = new LegacyTimelineDatabaseCache(legacyTimelineIdByTimelinePublishKey, timelineByLegacyTimelineId);

                        // The cache is stored only after cleanup succeeds, so a failed delete
                        // leaves it null and the next call tries again.
                        _cache = cache;
                    }
                }
            }

            return cache;
        }

        void IDocumentDatabase.Configure()
        {
            _documentDatabase.Configure<LegacyTimelineDto>(DocumentConfiguration.Create<LegacyTimelineDto>().SetDocumentType("LegacyTimeline")
                                                                           .SetId(t => t.TimelineKey, false).DisableSequence()
                                                                           .SetKey(t => t.LegacyTimelineId, false));
        }
    }
}
