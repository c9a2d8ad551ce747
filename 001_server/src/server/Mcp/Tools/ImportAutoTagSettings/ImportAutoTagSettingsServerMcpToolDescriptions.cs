/*
 * Holds the description strings for the import auto tag settings tool, whose input must use the
 * export tool's JSON format.
 */
namespace Oblatix.CyveTor.Server.Mcp.Tools.ImportAutoTagSettings;

public static class ImportAutoTagSettingsServerMcpToolDescriptions
{
    /// <summary>
    /// The tool text warns that an import replaces all existing auto tags, rules and global
    /// settings.
    /// </summary>
    public const string Tool = "Imports auto tag settings for current user from a json string and saves them. Replaces existing auto tags, their rules, and global settings. The json format must match the one returned by the export auto tag settings tool. To change single auto tags, use the save and delete auto tag tools instead. Before any action is taken, fetch the auto tags docs to better understand the auto tag structure.";
    public const string RequestAutoTagSettings = "Auto tag settings as a json string, in the format returned by the export auto tag settings tool.";
    public const string ResponseNotes = "Result notes.";
}
