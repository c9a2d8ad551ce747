/*
 * Keeps the server's tag combination list as one JSON record in TagCombinationListDatabase and
 * keeps its source setting under "allowedTags.source" in the app settings. SaveAsync splits the
 * input into parsed and unparsed forms before storing it. GetAsync turns the record back into a
 * TagCombinationListDocument that carries the database's update time and timestamp.
 * SetSourceSettingsAsync changes the source under a lock, clears the list when the type or path
 * changes, then notifies observers. Per-user results apply the allow-append setting and filter by
 * the user's usernames and team names through TagCombinationListCache, falling back to the cache's
 * default list when nothing is stored.
 */
using System.Text.Json;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Tags.TagsParser;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.TagCombinations.AllowedTags;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.TagCombinationLists;

public class TagCombinationListService
{
    /// <summary>
    /// Serializes SetSourceSettingsAsync calls so that one call's read, commit, compare and clear
    /// steps cannot interleave with another call's.
    /// </summary>
    private readonly AsyncLock _combinationSettingsSyncRoot = new();
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly TagCombinationListCache _tagCombinationListCache;
    private readonly GlobalAppSettings _appSettings;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IObserver<TagCombinationListSourceSettingsChanged> _tagCombinationListSourceSettingsChangedObserver;
    /// <summary>
    /// The whole list lives under this single record id, and every read and save uses it.
    /// </summary>
    private readonly string _serveTagCombinationsId = "serverTagCombinations";

    public TagCombinationListService(
        TagCombinationListDatabase tagCombinationListDatabase, 
        TeamDatabase teamDatabase, 
        IAuthorizationTokenAccessor authorizationTokenAccessor, 
        TagCombinationListCache tagCombinationListCache,
        IObserver<TagCombinationListSourceSettingsChanged> tagCombinationListSourceSettingsChangedObserver,
        GlobalAppSettings appSettings,
        IMultitenancySettings multitenancySettings)
    {
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _teamDatabase = teamDatabase;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _tagCombinationListCache = tagCombinationListCache;
        _tagCombinationListSourceSettingsChangedObserver = tagCombinationListSourceSettingsChangedObserver;
        _appSettings = appSettings;
        _multitenancySettings = multitenancySettings;
    }

    public async Task<TagCombinationListDocument?> GetAsync(CancellationToken cancellationToken)
    {
        var tagCombinations = await _tagCombinationListDatabase.GetContentAsync(_serveTagCombinationsId, cancellationToken).ConfigureAwait(false);
        // A missing record yields null, and the callers below turn that into the default
        // combinations.
        if (tagCombinations == null) return null;

        var content = JsonSerializer.Deserialize<AllowedTagListContent>(tagCombinations.Content, JsonOptions.Default);
        // Deserialize returns null when the stored JSON is the literal null; that case is treated
        // as an error, and the stored content goes into the message.
        if (content == null) throw new InvalidOperationException("Failed to deserialize AllowedTagListContent. Content: " + tagCombinations.Content);

        return new TagCombinationListDocument(content.TagCombinations, content.UnparsedTagCombinations, tagCombinations.UpdatedUtcTime, tagCombinations.Timestamp);
    }
    
    public async Task<TagCombinationListDocument> SaveAsync(Dictionary<string[], string[]> tagCombinations, CancellationToken cancellationToken)
    {
        // Authorization is checked before any work, so callers such as the file updater need a
        // token that grants Write.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Write);
        
        var (parsedCombinations, unparsedCombinations) = TagCombinationListServiceHelper.GetTagCombinations(tagCombinations);
        var contentObject = new AllowedTagListContent(parsedCombinations, unparsedCombinations);
        var content = JsonSerializer.Serialize(contentObject, JsonOptions.Default);
        
        var storedTagCombinations = await _tagCombinationListDatabase.SaveContentAsync(content, sourceTimestamp: null, _serveTagCombinationsId, cancellationToken).ConfigureAwait(false);
        // The returned document is rebuilt from what the database stored, so its UpdatedUtcTime
        // and Timestamp are the values the database assigned.
        var document = JsonSerializer.Deserialize<AllowedTagListContent>(storedTagCombinations.Content, JsonOptions.Default);
        if (document == null) throw new InvalidOperationException("Failed to deserialize AllowedTagListContent. Content: " + storedTagCombinations.Content);

        return new TagCombinationListDocument(document.TagCombinations, document.UnparsedTagCombinations, storedTagCombinations.UpdatedUtcTime, storedTagCombinations.Timestamp);
    }

    public async Task SetSourceSettingsAsync(TagCombinationListSourceSettings sourceSettings, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Write);

        using var updateLock = await _combinationSettingsSyncRoot.LockAsync(cancellationToken);
        bool sourceSettingsChanged;
        using (var updater = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
            : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
        {
            // Read through the updater before the change, so the comparison below sees the
            // settings as they were before this commit.
            var existingSourceSettings = GetSourceSettings(updater);

            updater.Update("allowedTags.source", sourceSettings);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);

            // Example: File "a.txt" to File "b.txt", or Manual to File, counts as changed; saving
            // the same file path again does not, and it leaves the stored list alone.
            sourceSettingsChanged = existingSourceSettings.SourceFilePath != sourceSettings.SourceFilePath || existingSourceSettings.SourceType != sourceSettings.SourceType;
            if (sourceSettingsChanged)
            {
                // Clearing runs after the commit; if this save throws, the new settings stay
                // committed and no notification is sent.
                await SaveAsync([], cancellationToken).ConfigureAwait(false);
            }
        }

        if (sourceSettingsChanged)
        {
            // Sent after the updater is disposed but while the lock is still held.
            _tagCombinationListSourceSettingsChangedObserver.OnNext(new TagCombinationListSourceSettingsChanged(sourceSettings));
        }
    }

    public TagCombinationListSourceSettings GetSourceSettings()
    {
        return GetSourceSettings(_appSettings.GetSnapshot());
    }

    private TagCombinationListSourceSettings GetSourceSettings(IGlobalAppSettingsSnapshot snapshot)
    {
        var value = snapshot.Get<TagCombinationListSourceSettings>("allowedTags.source");
        if (value == null)
        {
            return TagCombinationListSourceSettings.Default;
        }

        // Normalizes the stored value: Manual drops any stored path, File keeps it, and any other
        // type maps to Default, as a missing setting does.
        return value.SourceType switch
        {
            TagCombinationListSourceType.Manual => TagCombinationListSourceSettings.Manual,
            TagCombinationListSourceType.File => TagCombinationListSourceSettings.File(value.SourceFilePath),
            _ => TagCombinationListSourceSettings.Default,
        };
    }

    public async Task<(string Hash, string[] Tags)> GetAllTagCombinationsAsync(CancellationToken cancellationToken)
    {
        var tagCombinationListDocument = await GetAsync(cancellationToken).ConfigureAwait(false);

        // Allow-append settings are read from the current app settings snapshot on every call, so
        // a settings change takes effect without saving the list again.
        if (tagCombinationListDocument?.TagCombinations != null)
        {
            tagCombinationListDocument = tagCombinationListDocument with
            {
                TagCombinations = TagCombinationListHelper.ApplyAllowAppendSettings(tagCombinationListDocument.TagCombinations, _appSettings.GetSnapshot().GetAllowAppendTags())
            };
        }

        // With no stored list, the cache's fixed default tags and hash are returned.
        return tagCombinationListDocument?.TagCombinations == null
            ? TagCombinationListCache.DefaultTagCombinationsWithHash
            : TagCombinationListCache.TagCombinationsWithHash(tagCombinationListDocument.TagCombinations);
    }

    public async Task<(string Hash, string[] Tags)> GetUserTagCombinationsAsync(ServerUser user, CancellationToken cancellationToken)
    {
        var tagCombinationListDocument = await GetAsync(cancellationToken).ConfigureAwait(false);

        if (tagCombinationListDocument?.TagCombinations != null)
        {
            tagCombinationListDocument = tagCombinationListDocument with
            {
                TagCombinations = TagCombinationListHelper.ApplyAllowAppendSettings(tagCombinationListDocument.TagCombinations, _appSettings.GetSnapshot().GetAllowAppendTags())
            };
        }

        // Same preparation as GetAllTagCombinationsAsync, then filtered for this user.
        return await GetUserTagCombinationsAsync(tagCombinationListDocument, user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<(string Hash, string[] Tags)> GetUserTagCombinationsAsync(TagCombinationListDocument? tagCombinationListDocument, ServerUser user, CancellationToken cancellationToken)
    {
        if (tagCombinationListDocument?.TagCombinations == null)
        {
            return TagCombinationListCache.DefaultTagCombinationsWithHash;
        }

        // All teams are loaded on each call and kept only where the user is a member, matched by
        // UserId.
        var teams = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => t.Members.Any(m => m.UserId == user.UserId))
            .ToArray();

        // The document Timestamp, user id and teams go to the cache with a delegate that builds
        // the list via GetForTeamOrUser from case-insensitive username and team name sets;
        // usernames that differ only in case, such as "Ann" and "ann", collapse into one entry.
        return _tagCombinationListCache.GetOrCacheValue(tagCombinationListDocument.Timestamp, tagCombinationListDocument.TagCombinations, GetUsernames(user).ToHashSet(StringComparer.OrdinalIgnoreCase), user.UserId, teams, (tagCombinations, usernames, teams) =>
            tagCombinations.GetForTeamOrUser(usernames, teams.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase)));
    }

    private static IEnumerable<string> GetUsernames(ServerUser user)
    {
        if (user.Username != null)
        {
            yield return user.Username;
        }

        // A null AuthMethods list counts as empty; a user with no Username and no auth methods
        // yields no usernames at all.
        foreach (var authMethod in user.AuthMethods ?? new ReadOnlyEquatableList<ServerUserAuthMethod>([]))
        {
            yield return authMethod.Username;
        }
    }
}

public static class TagCombinationListServiceHelper
{
    public static (string[] ParsedCombinations, string[] UnparsedCombinations) GetTagCombinations(Dictionary<string[], string[]> tagCombinations)
    {
        // The parsed form comes from TagCombinations, and the unparsed form below keeps a
        // line-based copy of the same input.
        var parsedCombinations = TagCombinations.GetDistinctAndSingleCaseTagCombinations(tagCombinations);
        var unparsedCombinations = GetUnparsedTagCombinations(tagCombinations);
        
        return (parsedCombinations, unparsedCombinations);
    }

    public static string[] GetUnparsedTagCombinations(Dictionary<string[], string[]> tagCombinations)
    {
        var unparsedCombinations = new List<string>();
        // Entries with an empty key come first: a value is kept if it is not blank after trimming,
        // and duplicates are dropped as written, untrimmed. Because string[] keys compare by
        // reference, several empty-key arrays can coexist, and all of them are merged here.
        var unparsedDefaultCombinations = tagCombinations.Where(kv => kv.Key.Length == 0).SelectMany(kv => kv.Value).Where(kv => kv.Trim() != "").Distinct().ToArray();
        unparsedCombinations.AddRange(unparsedDefaultCombinations);
        
        foreach (var tagCombination in tagCombinations.Where(kv => kv.Key.Length != 0))
        {
            // A "" separator goes before each keyed group unless nothing precedes it. Example:
            // {[]: ["a", " ", "a"], ["x"]: ["y", "x"]} gives ["a", "", "x", "y"].
            if (unparsedCombinations.Count > 0)
            {
                unparsedCombinations.Add("");
            }
            
            // Key tags come first, then value tags, with repeats dropped; unlike the empty-key
            // entries, blank values are not filtered out here.
            var combinationLine = tagCombination.Key.Concat(tagCombination.Value).Distinct().ToArray();
            unparsedCombinations.AddRange(combinationLine);
        }
        
        return unparsedCombinations.ToArray();
    }
}
