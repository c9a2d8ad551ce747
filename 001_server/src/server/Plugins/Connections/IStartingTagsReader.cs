/*
 * Declares reading the starting tags as a plain string array.
 */
namespace Oblatix.CyveTor.Server.Plugins.Connections;

public interface IStartingTagsReader
{
    string[] GetStartingTags();
}
