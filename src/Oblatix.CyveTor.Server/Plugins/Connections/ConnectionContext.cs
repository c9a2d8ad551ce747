using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <summary>
/// What a plugin describes its connections from: the settings, the translations of the user's language, the user's
/// timelines (null where not needed) and whether the server runs in the cloud.
/// </summary>
public record ConnectionContext(
    IGlobalAppSettingsSnapshot Settings,
    IReadOnlyDictionary<string, string> Translations,
    IEnumerable<Timeline>? Timelines,
    bool IsCloud);
