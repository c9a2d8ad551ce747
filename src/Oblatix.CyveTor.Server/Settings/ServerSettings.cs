using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// The server's settings document of earlier versions, which kept the settings in the database as one document; its
/// values are kept as stored, by name, so that reading and writing it back loses none.
/// </summary>
public class ServerSettings
{
    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
}
