/*
 * Flattens the global settings' JSON into ASP.NET configuration keys joined by colons, with array
 * elements keyed by their index. Load reads a snapshot of the global scope each time the provider
 * loads.
 */
using System.Globalization;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;

namespace Oblatix.CyveTor.Shared.AppSettings.ConfigurationSource;

/// <summary>
/// Gives the global settings to an ASP.NET configuration: the setting <c>web.host.portNumber</c> is the key
/// <c>web:host:portNumber</c>.
/// </summary>
public class GlobalAppSettingsConfigurationSource(GlobalAppSettings appSettings) : IConfigurationSource
{
    public IConfigurationProvider Build(IConfigurationBuilder builder) => new Provider(appSettings);

    private sealed class Provider(GlobalAppSettings appSettings) : ConfigurationProvider
    {
        public override void Load()
        {
            var snapshot = (GlobalAppSettingsSnapshot)appSettings.GetSnapshotForGlobalScope();
            // Null leaves are left out, and every other leaf becomes an invariant-culture string.
            Data = snapshot.Values.Descendants().OfType<JValue>().Where(v => v.Type != JTokenType.Null)
                .ToDictionary(v => ConfigurationKey(v), v => Convert.ToString(v.Value, CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Skips the root token. Property names become segments and array items become their index,
        /// e.g. a.b[1] gives a:b:1.
        /// </summary>
        private static string ConfigurationKey(JToken token) =>
            string.Join(ConfigurationPath.KeyDelimiter, token.AncestorsAndSelf().Reverse().Skip(1)
                .Select(t => t is JProperty p ? p.Name : t.Parent is JArray a ? a.IndexOf(t).ToString(CultureInfo.InvariantCulture) : null)
                .Where(name => name != null));
    }
}
