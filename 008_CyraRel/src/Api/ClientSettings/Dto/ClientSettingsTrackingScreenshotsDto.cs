/*
 * JSON wrapper that nests the screenshot settings under "settings". The property starts as null
 * when the JSON omits it.
 */
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

public class ClientSettingsTrackingScreenshotsDto
{
    [JsonPropertyName("settings")]
    public ClientSettingsTrackingScreenshotsSettingsDto Settings { get; set; } = null!;
}
