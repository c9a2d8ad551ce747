namespace Oblatix.CyveTor.Shared.Mcp.Tools.SaveTagActivities;

/// <summary>
/// How saved tag activities meet existing tags: overwrite them where they overlap, keep both, or merge the tags.
/// </summary>
public enum TagModeModel
{
    Overwrite,
    Both,
    MergeTags
}
