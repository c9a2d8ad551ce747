/*
 * Lists the image formats available for client screenshots, Png being zero.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

public enum ClientSettingsScreenshotsImageFormat
{
    Png,
    Jpg,
    Webp
}
