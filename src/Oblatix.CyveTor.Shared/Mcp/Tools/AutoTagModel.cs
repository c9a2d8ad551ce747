using System.ComponentModel;
using System.Text.Json.Nodes;

namespace Oblatix.CyveTor.Shared.Mcp.Tools;

/// <summary>
/// One auto tag of a user's auto tag settings, with its rules in the settings' JSON format.
/// </summary>
public record AutoTagModel(
    [property: Description("Auto tag id. Omit for a new auto tag.")] string? Id,
    [property: Description("Tags of the auto tag, separated by ', '.")] string Name,
    [property: Description("Notes.")] string? Notes = null,
    [property: Description("Whether the time is billable.")] bool IsBillable = false,
    [property: Description("Color, such as '#4caf50'.")] string? Color = null,
    [property: Description("Auto tag type, as described in the auto tags docs.")] string? AutoTagType = null,
    [property: Description("What the auto tag applies to, as described in the auto tags docs.")] string? ApplyTo = null,
    [property: Description("Names of the auto tags this auto tag applies to.")] string[]? ApplyToTheseAutoTags = null,
    [property: Description("Whether the auto tag is enabled.")] bool IsEnabled = true,
    [property: Description("Rules, in the format described in the auto tags docs.")] JsonObject[]? Rules = null,
    [property: Description("When the auto tag was created (UTC).")] DateTime? CreatedUtc = null);
