/*
 * Holds the description strings for the export auto tag settings tool, which point readers to
 * single-tag tools and the auto tag docs.
 */
namespace Oblatix.CyveTor.Server.Mcp.Tools.ExportAutoTagSettings;

public static class ExportAutoTagSettingsServerMcpToolDescriptions
{
    public const string Tool = "Returns auto tag settings for current user as a JSON-serialized string. Includes the user's auto tags, their rules, and global settings. To read single auto tags, use the get auto tags tool instead. Before any action is taken, fetch the auto tags docs to better understand the auto tag structure.";
    public const string ResponseNotes = "Result notes.";
    /// <summary>
    /// The response description tells callers a null result means the user has no auto tag
    /// timeline.
    /// </summary>
    public const string ResponseAutoTagSettings = "Auto tag settings as a JSON-serialized string. Null when the user has no auto tag timeline.";
}
