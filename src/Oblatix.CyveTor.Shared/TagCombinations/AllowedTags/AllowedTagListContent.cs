namespace Oblatix.CyveTor.Shared.TagCombinations.AllowedTags;

/// <summary>
/// The content of the stored list of allowed tag combinations: the parsed combinations (user and team sections
/// encoded, see <c>TagCombinations</c>) and the lines as entered.
/// </summary>
public record AllowedTagListContent(string[] TagCombinations, string[] UnparsedTagCombinations);
