/*
 * Turns a user's tag combination strings into an approved-tags container. Two process-wide LRU
 * caches sit in front of that work, each keyed by the hash string that travels with the
 * combinations. The reader resolves the user and fetches the combinations with their hash.
 * ApprovedTagsService first asks the container cache and, on a miss, builds the container from the
 * parsed-tags cache. Both caches run their factory inside their own lock, so concurrent misses do
 * not compute the same entry twice.
 */
using Oblatix.CyveTor.Server.TagCombinationLists;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.Tags.Validation;

namespace Oblatix.CyveTor.Server.ServerTagging.Validation;

/// <summary>
/// Holds parsed tag arrays per combination hash, separate from the container cache so a rebuilt
/// container can reuse already parsed tags.
/// </summary>
public class ApprovedTagsCache
{
    private readonly object _syncRoot = new object();
    private readonly LruCache<string, ApprovedTag[]> _approvedTagsCache;

    public ApprovedTagsCache(IGlobalAppSettingsSnapshot snapshot)
    {
        // The setting is read in seconds, so a value of 300 lets entries live for five minutes.
        TimeSpan maxAge = TimeSpan.FromSeconds(snapshot.Get<int>("tagging.approvedTagsCache.maxAge"));
        _approvedTagsCache = new LruCache<string, ApprovedTag[]>(null, maxAge);
    }

    public ApprovedTag[] GetOrCreate(
        (string HashedKeys, string[] TagCombinations) tagCombinationsWithHash,
        Func<string[], ApprovedTag[]> createValue)
    {
        ApprovedTag[] value;
        var key = tagCombinationsWithHash.HashedKeys;
        // The lookup, the factory call and the insert all happen under one lock. Any other caller
        // of this cache waits while a value is being created.
        lock (_syncRoot)
        {
            if (_approvedTagsCache.TryGetValue(key, out value))
            {
                return value;
            }

            value = createValue(tagCombinationsWithHash.TagCombinations);
            _approvedTagsCache.Add(key, value);
        }

        return value;
    }
}

/// <summary>
/// Same lookup-or-create pattern as ApprovedTagsCache, but it stores the finished container for a
/// combination hash.
/// </summary>
public class ApprovedTagsContainerCache
{
    private readonly object _syncRoot = new object();
    private readonly LruCache<string, ApprovedTagsContainer> _tagCombinationCache;

    public ApprovedTagsContainerCache(IGlobalAppSettingsSnapshot snapshot)
    {
        // This cache has its own max-age setting, also in seconds, so containers and parsed tags
        // can expire at different times.
        TimeSpan maxAge = TimeSpan.FromSeconds(snapshot.Get<int>("tagging.approvedTagsContainerCache.maxAge"));
        _tagCombinationCache = new LruCache<string, ApprovedTagsContainer>(null, maxAge);
    }

    public ApprovedTagsContainer GetOrCreate(
        (string HashedKeys, string[] TagCombinations) tagCombinationsWithHash,
        Func<ApprovedTagsContainer> createContainer)
    {
        ApprovedTagsContainer value;
        var key = tagCombinationsWithHash.HashedKeys;
        // The container factory runs while this lock is held and takes the tag cache's lock inside
        // it. The two locks are therefore always acquired in the same order.
        lock (_syncRoot)
        {
             if (_tagCombinationCache.TryGetValue(key, out value))
             {
                 return value;
             }

             value = createContainer();
             _tagCombinationCache.Add(key, value);
        }

        return value;
    }
}

public class ApprovedTagsService
{
    private readonly ApprovedTagsContainerCache _approvedTagsContainerCache;
    private readonly ApprovedTagsCache _approvedTagsCache;

    public ApprovedTagsService(ApprovedTagsContainerCache approvedTagsContainerCache, ApprovedTagsCache approvedTagsCache)
    {
        _approvedTagsContainerCache = approvedTagsContainerCache;
        _approvedTagsCache = approvedTagsCache;
    }

    public ApprovedTagsContainer GetApprovedTagsContainer(
        (string HashedKeys, string[] TagCombinations) tagCombinationsWithHash)
    {
        // On a container-cache miss, the parsed tags are taken from the tag cache, or parsed now,
        // and then passed to ApprovedTagsContainer.Build.
        return _approvedTagsContainerCache.GetOrCreate(tagCombinationsWithHash, () =>
            ApprovedTagsContainer.Build(GetApprovedTags(tagCombinationsWithHash)));
    }

    private ApprovedTag[] GetApprovedTags((string HashedKeys, string[] TagCombinations) tagCombinationsWithHash)
    {
        // Combinations that ApprovedTag.Parse turns into null are dropped, so the array may be
        // shorter than the input and is empty when none parse.
        return _approvedTagsCache.GetOrCreate(tagCombinationsWithHash, c => c
            .Select(ApprovedTag.Parse)
            .Where(x => x is not null)
            .ToArray());
    }
}

public class ServerApprovedTagsContainerReader : IApprovedTagsContainerReader
{
    private readonly ServerTagEditingUserHelper _tagEditingUserHelper;
    private readonly TagCombinationListService _tagCombinationListService;
    private readonly ApprovedTagsService _approvedTagsService;

    public ServerApprovedTagsContainerReader(ServerTagEditingUserHelper tagEditingUserHelper, TagCombinationListService tagCombinationListService, ApprovedTagsService approvedTagsService)
    {
        _tagEditingUserHelper = tagEditingUserHelper;
        _tagCombinationListService = tagCombinationListService;
        _approvedTagsService = approvedTagsService;
    }

    public async Task<ApprovedTagsContainer> GetAsync(int? userId, CancellationToken cancellationToken)
    {
        // Resolves which user's combinations apply, based on the optional userId.
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(userId, cancellationToken).ConfigureAwait(false);
        // The returned hash becomes the cache key for both caches, so users with the same hash
        // share one container.
        var tagCombinationsWithHash = await _tagCombinationListService.GetUserTagCombinationsAsync(user, cancellationToken).ConfigureAwait(false);
        return _approvedTagsService.GetApprovedTagsContainer(tagCombinationsWithHash);
    }
}
