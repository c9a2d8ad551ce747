/*
 * JSON shape for zoom settings, with a nullable flag that stays null when omitted.
 */
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

public class ClientSettingsZoomDto
{
    [JsonPropertyName("rememberRange")]
    public bool? RememberRange { get; set; }
}
