using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Oblatix.CyveTor.Server.Hosting;

namespace CyraRel;

/// <summary>
/// The ASP.NET startup class of CyraRel's web host.
/// </summary>
public class ServerStartup(IConfiguration configuration, IWebHostEnvironment webHostEnvironment)
    : Startup(configuration, webHostEnvironment);
