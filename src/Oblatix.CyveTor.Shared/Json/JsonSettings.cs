using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.Json;

public static class JsonSettings
{
    /// <summary>
    /// The server's JSON settings for data it writes and reads itself.
    /// </summary>
    public static JsonSerializerSettings Default { get; } = new() { NullValueHandling = NullValueHandling.Ignore };
}
