using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Web;

/// <summary>
/// The folder of static web content that the server serves as its web root.
/// </summary>
public static class FileServer
{
    public static string ContentFolder { get; private set; } = null!;

    public static void Initialize(GlobalAppSettings appSettings)
    {
        ContentFolder = Path.Combine(Paths.ApplicationDir, "wwwroot");
    }
}
