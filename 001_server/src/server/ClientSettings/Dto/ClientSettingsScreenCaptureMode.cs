/*
 * Lists screen capture scopes, from all screens down to the active window.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

public enum ClientSettingsScreenCaptureMode
{
    AllScreens,
    ActiveScreen,
    ActiveWindow
}
