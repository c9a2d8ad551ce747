namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// How copied tags meet the tags already there: <see cref="Overwrite"/> replaces them where the copied ones lie,
/// <see cref="Both"/> keeps both, <see cref="MergeTags"/> gives the overlap the tags of both.
/// </summary>
public enum TagMode
{
    Overwrite,
    Both,
    MergeTags
}
