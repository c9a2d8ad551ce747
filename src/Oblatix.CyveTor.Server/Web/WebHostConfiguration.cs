using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Web;

/// <summary>
/// Where the server listens, from the settings <c>web.host.protocol</c>, <c>web.host.hostName</c> (<c>0.0.0.0</c>
/// for every address), <c>web.host.portNumber</c> and <c>web.host.virtualDir</c>.
/// </summary>
public class WebHostConfiguration
{
    public WebHostConfiguration(IGlobalAppSettingsSnapshot snapshot)
    {
        Protocol = snapshot.Get<string>("web.host.protocol");
        HostName = snapshot.Get<string>("web.host.hostName");
        PortNumber = snapshot.Get<int>("web.host.portNumber");
        VirtualDir = (snapshot.Get<string>("web.host.virtualDir") ?? string.Empty).Trim('/');
    }

    public string Protocol { get; }

    public string HostName { get; }

    public int PortNumber { get; }

    public string VirtualDir { get; }

    public bool IsWildcardHostName => HostName is "0.0.0.0" or "+" or "*";

    /// <summary>
    /// The address the web server binds to.
    /// </summary>
    public string ListenUrl => $"{Protocol}://{HostName}:{PortNumber}";

    /// <summary>
    /// The server's address (on this machine where it listens on every address).
    /// </summary>
    public string Url => $"{Protocol}://{(IsWildcardHostName ? "localhost" : HostName)}:{PortNumber}/{VirtualDir}";
}
