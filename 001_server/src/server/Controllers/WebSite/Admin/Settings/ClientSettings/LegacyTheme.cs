/*
 * Lists legacy theme choices; members take implicit values zero to four.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.ClientSettings;

public enum LegacyTheme
{
    Blue,
    Green,
    Windows,
    Dark,
    HighContrast
}
