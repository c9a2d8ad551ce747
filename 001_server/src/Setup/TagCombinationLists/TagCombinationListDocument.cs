/*
 * Stores a tag combination list with its unparsed source lines, the UTC time of its last change
 * and a timestamp.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace Oblatix.CyveTor.Server.TagCombinationLists;

public record TagCombinationListDocument(
    string[] TagCombinations,
    string[] UnparsedTagCombinations,
    DateTime UpdatedUtcTime,
    RandomSequence Timestamp)
{
    /// <summary>
    /// A new document gets the current UTC time from SettingsTimeProvider and a null Timestamp.
    /// </summary>
    public static TagCombinationListDocument CreateNew(string[] tagCombinations, string[] unparsedTagCombinations)
    {
        return new TagCombinationListDocument(tagCombinations, unparsedTagCombinations,
            SettingsTimeProvider.Current.GetUtcDateTimeNow(DateTimeKind.Utc), null);
    }

    /// <summary>
    /// Only the two lists and UpdatedUtcTime change; Timestamp is copied unchanged.
    /// </summary>
    public TagCombinationListDocument Update(string[] tagCombinations, string[] unparsedTagCombinations)
    {
        return this with
        {
            TagCombinations = tagCombinations,
            UnparsedTagCombinations = unparsedTagCombinations,
            UpdatedUtcTime = SettingsTimeProvider.Current.GetUtcDateTimeNow(DateTimeKind.Utc)
        };
    }
}
