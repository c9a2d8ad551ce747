/*
 * Caches each user's derived tag combination list in two LRU layers: user id maps to a validity
 * key plus content hash, and hash maps to the list itself. Users whose lists come out identical
 * share one entry in the hash layer. A list is rebuilt through the caller's createValue when the
 * key no longer matches or either layer has dropped its entry. Both max ages come from app
 * settings in seconds.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.TagCombinationLists;

public class TagCombinationListCache
{
    public static readonly (string TagCombinationListHash, string[] TagCombinations)
        DefaultTagCombinationsWithHash = TagCombinationsWithHash([]);

    private readonly LruCache<int, (UserCacheKey, string)> _tagCombinationHashByUser;

    private readonly LruCache<string, string[]> _tagCombinationByHash;
    private readonly object _syncRoot = new();

    public TagCombinationListCache(IGlobalAppSettingsSnapshot snapshot)
    {
        _tagCombinationHashByUser = new LruCache<int, (UserCacheKey Timestamp, string TagCombinationListHash)>(
            maxAge: TimeSpan.FromSeconds(snapshot.Get<int>("tagCombinations.tagCombinationListUserCache.maxAge")));

        _tagCombinationByHash = new LruCache<string, string[]>(
            maxAge: TimeSpan.FromSeconds(snapshot.Get<int>("tagCombinations.tagCombinationListCache.maxAge")));
    }

    public static (string TagCombinationListHash, string[] TagCombinations) TagCombinationsWithHash(
        string[] tagCombinations)
    {
        return (CalculateHash(tagCombinations), tagCombinations);
    }

    public (string TagCombinationListHash, string[] TagCombinations) GetOrCacheValue(
        RandomSequence tagCombinationListTimestamp, string[] tagCombinations, IReadOnlySet<string> usernames,
        int userId, Team[] userTeams,
        Func<string[], IReadOnlySet<string>, Team[], string[]> createValue)
    {
        // The whole lookup and any rebuild run under one lock, so createValue calls for different
        // users run one at a time.
        lock (_syncRoot)
        {
            // The key changes when the list timestamp, the set of usernames or any team's
            // timestamp changes. Usernames are sorted case-insensitively, so {bob, Alice} always
            // gives Alice;bob, but team timestamps keep the order they are given in.
            var key = new UserCacheKey(tagCombinationListTimestamp.Format(),
                string.Join(";", usernames.Order(StringComparer.OrdinalIgnoreCase)), userId,
                string.Join(";", userTeams.Select(t => t.Timestamp)));

            if (!_tagCombinationHashByUser.TryGetValue(userId, out var cached) ||
                cached.Item1 != key ||
                !_tagCombinationByHash.TryGetValue(cached.Item2, out var tagCombinationsToReturn))
            {
                tagCombinationsToReturn = createValue(tagCombinations, usernames, userTeams);
                cached = (key, CalculateHash(tagCombinationsToReturn));
                _tagCombinationHashByUser[userId] = cached;
                _tagCombinationByHash[cached.Item2] = tagCombinationsToReturn;
            }

            return (cached.Item2, tagCombinationsToReturn);
        }
    }

    /// <summary>
    /// Joining with newlines makes the hash depend on the order of the entries.
    /// </summary>
    private static string CalculateHash(params string[] tagCombinations)
    {
        return HashHelper.GetHashAsBase64String(string.Join("\n", tagCombinations));
    }

    private record UserCacheKey(string tagCombinationListTimestamp, string usernames, int userId,
        string teamTimestamps);
}
