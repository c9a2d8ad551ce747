using Newtonsoft.Json;
using Oblatix.CyveTor.Server.ClientSettings.Dto;

namespace Oblatix.CyveTor.Server.ClientSettings;

/// <summary>
/// The trackers' settings as stored (setting <c>clientSettings</c>): the global settings, JSON, and the profiles
/// that override them for some users and teams.
/// </summary>
public record ClientSettings(string? Global, ClientSettingsProfile[]? Profiles)
{
    public ClientSettingsDto? DeserializeGlobal() => string.IsNullOrEmpty(Global) ? null : JsonConvert.DeserializeObject<ClientSettingsDto>(Global);
}
