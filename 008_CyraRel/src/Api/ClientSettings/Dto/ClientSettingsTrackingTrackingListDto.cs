/*
 * JSON shape for tracking lists: allow and deny string arrays for processes, documents, websites
 * and window titles.
 */
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

public class ClientSettingsTrackingTrackingListDto
{
    /// <summary>
    /// Each array stays null when its field is absent from the JSON, which is different from an
    /// explicit empty array.
    /// </summary>
    [JsonPropertyName("processWhitelist")]
    public string[]? ProcessWhitelist { get; set; }

    [JsonPropertyName("processBlacklist")]
    public string[]? ProcessBlacklist { get; set; }

    [JsonPropertyName("documentWhitelist")]
    public string[]? DocumentWhitelist { get; set; }

    [JsonPropertyName("documentBlacklist")]
    public string[]? DocumentBlacklist { get; set; }

    [JsonPropertyName("websiteWhitelist")]
    public string[]? WebsiteWhitelist { get; set; }

    [JsonPropertyName("websiteBlacklist")]
    public string[]? WebsiteBlacklist { get; set; }

    [JsonPropertyName("titleWhitelist")]
    public string[]? TitleWhitelist { get; set; }

    [JsonPropertyName("titleBlacklist")]
    public string[]? TitleBlacklist { get; set; }
}
