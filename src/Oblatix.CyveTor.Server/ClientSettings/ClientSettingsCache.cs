/*
 * Get builds a key from the serialized settings plus the user's sorted team IDs, returns the
 * stored content while that key still matches, and otherwise merges and stores new content. One
 * dictionary is shared by all calls and locked only around reads and writes, so merging runs
 * outside the lock.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.ClientSettings;

/// <summary>
/// A user's tracker settings: the global ones with the enabled profiles for the user or their teams merged over
/// them, in profile order. Kept per user until the settings or the user's teams change.
/// </summary>
public class ClientSettingsCache(GlobalAppSettings appSettings, TeamDatabase teamDatabase) : IClientSettingsCache
{
    private readonly Dictionary<int, (string Key, ClientSettingsCacheContent Content)> _contentByUser = [];

    public ClientSettingsCacheContent Get(int userId)
    {
        var settings = appSettings.GetSnapshot().Get<ClientSettings?>("clientSettings");
        // Loads every team synchronously and keeps those listing the user as a member; a user in
        // no team gets an empty set.
        var teamIds = teamDatabase.GetAllAsync().GetAwaiter().GetResult().Where(t => t.Members.Any(m => m.UserId == userId)).Select(t => t.TeamId).ToHashSet();
        // Sorting makes the key independent of team order: teams {7, 3} append "3,7".
        var key = JsonConvert.SerializeObject(settings) + string.Join(",", teamIds.Order());
        lock (_contentByUser)
        {
            // Changed settings or team membership give a different key, so the stale entry is
            // rebuilt.
            if (_contentByUser.TryGetValue(userId, out var cached) && cached.Key == key)
            {
                return cached.Content;
            }
        }

        var content = new ClientSettingsCacheContent(Merge(settings, userId, teamIds).ToString(Formatting.None));
        lock (_contentByUser)
        {
            _contentByUser[userId] = (key, content);
        }

        return content;
    }

    private static JObject Merge(ClientSettings? settings, int userId, HashSet<int> teamIds)
    {
        // Missing or empty global settings start from an empty object.
        var result = string.IsNullOrEmpty(settings?.Global) ? new JObject() : JObject.Parse(settings.Global);
        var profiles = (settings?.Profiles ?? []).Where(p => p.Enabled && !string.IsNullOrEmpty(p.Settings)).ToArray();
        // A profile applies if it lists the user or any of their teams; later matches override
        // earlier ones.
        foreach (var profile in profiles.Where(p => p.UserIds?.Contains(userId) == true || p.TeamIds?.Any(teamIds.Contains) == true))
        {
            // Replace makes a profile's array replace the existing one instead of merging element
            // by element.
            result.Merge(JObject.Parse(profile.Settings!), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
        }

        return result;
    }
}
