/*
 * Lists the URLs under which a self-hosted server can be reached. A cloud runtime gets 404, and a
 * fixed configured host returns only its configured URL. A wildcard host builds candidates from
 * the machine name, the local IPv4 addresses and the helper's absolute root URL, then removes
 * trailing slashes and duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.Runtime;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

[Route("ui-api/analytics/nodata")]
public class NoDataController : Controller
{
    private readonly WebHostConfiguration _configuration;
    private readonly UrlHelper _urlHelper;
    private readonly RuntimeContext _runtimeContext;

    public NoDataController(
        WebHostConfiguration configuration,
        UrlHelper urlHelper,
        RuntimeContext runtimeContext)
    {
        _configuration = configuration;
        _urlHelper = urlHelper;
        _runtimeContext = runtimeContext;
    }

    /// <summary>
    /// Retrieves the host location (hostname or IP-address with protocol and port) of the CyveTor server. For example
    /// http://timeserver.example:8080.
    /// </summary>
    [Authorize]
    [HttpGet, Route("")]
    public ActionResult<string[]> Get()
    {
        if (_runtimeContext.IsCloud)
        {
            return NotFound();
        }

        if (!_configuration.IsWildcardHostName)
        {
            return new[] { _configuration.Url };
        }

        var urls = new List<string> { GetUrl(System.Environment.MachineName) };

        // Only IPv4 addresses are listed, and the DNS-eligibility filter applies only on Windows,
        // so elsewhere every IPv4 unicast address passes.
        urls.AddRange(NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
            .Where(adr => adr.Address.AddressFamily == AddressFamily.InterNetwork && IsDnsEligible(adr))
            .Select(adr => GetUrl(adr.Address.ToString())));

        urls.Add(_urlHelper.GetAbsoluteUrl("/"));

        return urls.Select(x => x.TrimEnd('/')).Distinct().ToArray();
    }

    private static bool IsDnsEligible(UnicastIPAddressInformation unicastIpAddressInformation)
        => !OperatingSystem.IsWindows() || unicastIpAddressInformation.IsDnsEligible;

    private string GetUrl(string url)
    {
        return $"{_configuration.Protocol}://{url.ToLowerInvariant()}{PortSuffix(_configuration.PortNumber)}/{_configuration.VirtualDir}";
    }

    internal static string PortSuffix(int port)
    {
        const int defaultPort = 80;

        return port == defaultPort ? string.Empty : $":{port}";
    }
}
