namespace Oblatix.CyveTor.Server.TagCombinationLists;

/// <summary>
/// Manual is 0, so it is the source of an unset value.
/// </summary>
public enum TagCombinationListSourceType
{
    /// <summary>
    /// The tag combinations are entered manually.
    /// </summary>
    Manual,

    /// <summary>
    /// The tag combinations are taken from a file.
    /// </summary>
    File
}
