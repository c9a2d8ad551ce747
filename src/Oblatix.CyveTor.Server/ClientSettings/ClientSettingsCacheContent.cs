namespace Oblatix.CyveTor.Server.ClientSettings;

/// <summary>
/// A user's client settings as the trackers get them: JSON text.
/// </summary>
public record ClientSettingsCacheContent(string Content);
