/*
 * JSON shape for screenshot tracking settings. Every property is nullable, so a field missing from
 * the JSON stays null rather than taking a default value.
 */
using System.Text.Json.Serialization;
using Oblatix.CyveTor.Shared.Screenshots.Image;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

public class ClientSettingsTrackingScreenshotsSettingsDto
{
    /// <summary>
    /// The enum is read and written by member name, not by number, through JsonStringEnumConverter.
    /// </summary>
    [JsonPropertyName("captureMode")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ClientSettingsScreenCaptureMode? CaptureMode { get; set; }

    /// <summary>
    /// The image format is likewise serialized by name.
    /// </summary>
    [JsonPropertyName("format")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ImageFormat? Format { get; set; }

    [JsonPropertyName("quality")]
    public int? Quality { get; set; }

    [JsonPropertyName("resolutionScale")]
    public int? ResolutionScale { get; set; }

    [JsonPropertyName("interval")]
    public int? Interval { get; set; }

    [JsonPropertyName("doNotObserveApplicationChange")]
    public bool? DoNotObserveApplicationChange { get; set; }

    [JsonPropertyName("tooltipDisplay")]
    public bool? TooltipDisplay { get; set; }

    /// <summary>
    /// A null list means the field was absent. An empty array is a distinct value.
    /// </summary>
    [JsonPropertyName("processWhitelist")]
    public string[]? ProcessWhitelist { get; set; }

    [JsonPropertyName("processBlacklist")]
    public string[]? ProcessBlacklist { get; set; }
}
