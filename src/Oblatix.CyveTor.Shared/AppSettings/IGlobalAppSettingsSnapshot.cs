namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The settings as they stand at one moment, for one set of scopes.
/// </summary>
public interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// The value of a dotted key such as <c>web.host.portNumber</c>, converted to T; default(T) where it is not set.
    /// </summary>
    T Get<T>(string key);

    /// <summary>
    /// The array value of the key; empty where it is not set.
    /// </summary>
    T[] GetArray<T>(string key);

    /// <summary>
    /// Whether the key can be changed at run time: the settings have their store for run-time changes.
    /// </summary>
    bool CanUpdate(string key);
}
