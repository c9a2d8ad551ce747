/*
 * Plain data holder: a server URL and whether it is editable.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;

public class ServerSettingsViewModel
{
    public bool IsServerUrlEditable { get; set; }

    public string? ServerUrl { get; set; }
}
