namespace Oblatix.CyveTor.Shared.Tags.TagsParser;

/// <summary>
/// Reads a tag combination list as entered: one combination per line. Blank lines separate sections; a section whose
/// first lines start with '@' (such as "@jsmith" or "@Sales") holds the combinations of those users and teams only,
/// the others are everyone's. Lines starting with '#' are comments.
/// </summary>
public static class LineParser
{
    /// <summary>
    /// The combinations by the users and teams they are for, as written ("@name"; empty: everyone).
    /// </summary>
    public static Dictionary<string[], string[]> ParseTagCombinationLists(string? content)
    {
        var result = new Dictionary<string[], string[]>();
        var everyone = new List<string>();
        var lines = (content ?? "").Split('\n').Select(l => l.Trim()).Where(l => !l.StartsWith('#')).ToArray();
        foreach (var section in SplitSections(lines))
        {
            var names = section.TakeWhile(l => l.StartsWith('@')).ToArray();
            var combinations = section.SkipWhile(l => l.StartsWith('@')).ToArray();
            if (names.Length == 0)
            {
                everyone.AddRange(combinations);
            }
            else
            {
                result.Add(names, combinations);
            }
        }

        return new Dictionary<string[], string[]> { [[]] = everyone.ToArray() }.Concat(result).ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    private static IEnumerable<string[]> SplitSections(string[] lines)
    {
        var section = new List<string>();
        foreach (var line in lines.Append(""))
        {
            if (line.Length > 0)
            {
                section.Add(line);
            }
            else if (section.Count > 0)
            {
                yield return section.ToArray();
                section.Clear();
            }
        }
    }
}
