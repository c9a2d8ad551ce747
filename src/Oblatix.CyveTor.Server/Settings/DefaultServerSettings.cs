/*
 * Builds the server's fallback settings: data and log folders, log levels, and a web host using
 * http on localhost, port 8080, with an empty virtual directory.
 */
using Newtonsoft.Json.Linq;

namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// The server's settings where no settings file or environment variable sets them.
/// </summary>
public class DefaultServerSettings
{
    /// <summary>
    /// Each call builds a new tree, so a caller may change the one it gets without changing later
    /// calls'.
    /// </summary>
    public JObject GetValues() => new()
    {
        ["dataDir"] = "Data",
        ["logsDir"] = "Logs",
        ["Logging"] = new JObject
        {
            ["LogLevel"] = new JObject { ["Default"] = "Information", ["Microsoft.AspNetCore"] = "Warning" }
        },
        ["web"] = new JObject
        {
            ["host"] = new JObject
            {
                ["protocol"] = "http",
                ["hostName"] = "localhost",
                ["portNumber"] = 8080,
                ["virtualDir"] = string.Empty
            }
        }
    };
}
