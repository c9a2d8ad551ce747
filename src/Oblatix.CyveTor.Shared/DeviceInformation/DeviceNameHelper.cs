using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Shared.DeviceInformation;

/// <summary>
/// Names devices for display: the server's own environment by its translated name, others by their device name, or
/// by their environment id where they have none.
/// </summary>
public class DeviceNameHelper(TranslationCache translationCache)
{
    private const string ServerNameKey = "CyveTor/Server";

    public string GetDeviceName(string environmentId, string? serverEnvironmentId, Func<string?> getDeviceName) =>
        environmentId == serverEnvironmentId
            ? translationCache.GetTranslationAsync().GetAwaiter().GetResult().Translate(ServerNameKey)
            : getDeviceName() is { Length: > 0 } name ? name : environmentId;
}
