/*
 * Checks how GlobalAppSettings merges its read-only sources and reads keys: dotted,
 * case-insensitive, with later sources overriding earlier ones. One test feeds it environment
 * variables through .NET configuration. Another reads the settings back out as configuration keys.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AppSettings.ConfigurationSource;

namespace CyraRel.Tests;

public class SettingsTests
{
    [Fact]
    public void Environment_variables_are_settings_with_dotted_keys()
    {
        // The environment provider strips the CYVETOR_ prefix and turns each __ into the
        // configuration separator, which the settings read as web.reverseProxy.mode. The variable
        // stays set for the rest of the process.
        Environment.SetEnvironmentVariable("CYVETOR_web__reverseProxy__mode", "1234");
        var configuration = new ConfigurationManager();
        configuration.AddEnvironmentVariables("CYVETOR_");
        var appSettings = new GlobalAppSettings();
        appSettings.AddReadOnlySource(new ConfigurationSettingsSource(configuration));

        var snapshot = appSettings.GetSnapshot();

        // The stored string 1234 converts to an int, and keys match whatever their case.
        Assert.Equal(1234, snapshot.Get<int>("web.reverseProxy.mode"));
        Assert.Equal("1234", snapshot.Get<string>("Web.ReverseProxy.Mode"));
        // A missing key reads as null, and a missing array reads as empty.
        Assert.Null(snapshot.Get<string>("web.reverseProxy.other"));
        Assert.Empty(snapshot.GetArray<string>("web.reverseProxy.addresses"));
    }

    [Fact]
    public void A_later_source_wins_key_by_key()
    {
        var appSettings = new GlobalAppSettings();
        appSettings.AddReadOnlySource(new MemorySettingsSource(new DynamicSettings(JObject.Parse(
            """{ "web": { "host": { "portNumber": 8080, "hostName": "localhost" } } }"""))));
        // The later source uses other casing. Its 9090 replaces 8080, but its null hostName leaves
        // the earlier localhost in place.
        appSettings.AddReadOnlySource(new MemorySettingsSource(new DynamicSettings(JObject.Parse(
            """{ "WEB": { "Host": { "PortNumber": 9090, "hostName": null } } }"""))));

        var snapshot = appSettings.GetSnapshot();

        Assert.Equal(9090, snapshot.Get<int>("web.host.portNumber"));
        Assert.Equal("localhost", snapshot.Get<string>("web.host.hostName"));
    }

    [Fact]
    public void A_value_equal_to_the_default_is_removed_so_the_default_applies()
    {
        var defaults = new DynamicSettings(JObject.Parse("""{ "web": { "listeningUrl": "http://localhost:8080/" } }"""));

        // UpdateOrNull compares the value with the defaults, and a value that differs is stored.
        var updated = new DynamicSettings().UpdateOrNull("web.listeningUrl", "http://host:1/", defaults);

        Assert.Equal("http://host:1/", updated.Get("web.listeningUrl")?.ToString());
        // Setting the default's own value removes the key, so reading it gives null and the
        // default applies.
        Assert.Null(updated.UpdateOrNull("web.listeningUrl", "http://localhost:8080/", defaults).Get("web.listeningUrl"));
    }

    [Fact]
    public void The_web_host_configuration_sees_the_settings_as_configuration_keys()
    {
        var appSettings = new GlobalAppSettings();
        appSettings.AddReadOnlySource(new MemorySettingsSource(new DynamicSettings(JObject.Parse(
            """{ "Logging": { "LogLevel": { "Default": "Warning" } }, "web": { "reverseProxy": { "addresses": ["10.0.0.1"] } } }"""))));

        // The dotted settings appear with colon separators, and array items appear under their
        // index, as configuration keys do.
        var configuration = new ConfigurationBuilder().Add(new GlobalAppSettingsConfigurationSource(appSettings)).Build();

        Assert.Equal("Warning", configuration["Logging:LogLevel:Default"]);
        Assert.Equal("10.0.0.1", configuration["web:reverseProxy:addresses:0"]);
    }
}
