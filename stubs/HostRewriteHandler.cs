// Stand-in support, not product code: sends the calls that plugins and sign-in methods make to fixed outside
// addresses (zoom.us, api.freshbooks.com, graph.microsoft.com …) to local stand-in servers instead. The setting
// `http.hostRewrites` maps a host name to the base address that replaces `https://host`; without it nothing changes.
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Web;

/// <summary>
/// Rewrites the address of each outgoing call whose host the setting <c>http.hostRewrites</c> names.
/// </summary>
public class HostRewriteHandler(IReadOnlyDictionary<string, string> baseAddressesByHost) : DelegatingHandler
{
    public const string SettingKey = "http.hostRewrites";

    public static IReadOnlyDictionary<string, string>? Read(IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<Dictionary<string, string>>(SettingKey);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.RequestUri is { } uri && baseAddressesByHost.TryGetValue(uri.Host, out var baseAddress))
        {
            request.RequestUri = new Uri(baseAddress.TrimEnd('/') + uri.PathAndQuery);
        }

        return base.SendAsync(request, cancellationToken);
    }
}
