using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.ClientSettings;

/// <summary>
/// A user's tracker settings: the global ones with the enabled profiles for the user or their teams merged over
/// them, in profile order. Kept per user until the settings change.
/// </summary>
public class ClientSettingsCache(GlobalAppSettings appSettings, TeamDatabase teamDatabase) : IClientSettingsCache
{
    private readonly Dictionary<int, (string SettingsJson, ClientSettingsCacheContent Content)> _contentByUser = [];

    public ClientSettingsCacheContent Get(int userId)
    {
        var settings = appSettings.GetSnapshot().Get<ClientSettings?>("clientSettings");
        var settingsJson = JsonConvert.SerializeObject(settings);
        lock (_contentByUser)
        {
            if (_contentByUser.TryGetValue(userId, out var cached) && cached.SettingsJson == settingsJson)
            {
                return cached.Content;
            }
        }

        var content = new ClientSettingsCacheContent(Merge(settings, userId).ToString(Formatting.None));
        lock (_contentByUser)
        {
            _contentByUser[userId] = (settingsJson, content);
        }

        return content;
    }

    private JObject Merge(ClientSettings? settings, int userId)
    {
        var result = string.IsNullOrEmpty(settings?.Global) ? new JObject() : JObject.Parse(settings.Global);
        var profiles = (settings?.Profiles ?? []).Where(p => p.Enabled && !string.IsNullOrEmpty(p.Settings)).ToArray();
        if (profiles.Length == 0)
        {
            return result;
        }

        var teamIds = profiles.Any(p => p.TeamIds?.Length > 0)
            ? teamDatabase.GetAllAsync().GetAwaiter().GetResult().Where(t => t.Members.Any(m => m.UserId == userId)).Select(t => t.TeamId).ToHashSet()
            : [];
        foreach (var profile in profiles.Where(p => p.UserIds?.Contains(userId) == true || p.TeamIds?.Any(teamIds.Contains) == true))
        {
            result.Merge(JObject.Parse(profile.Settings!), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
        }

        return result;
    }
}
