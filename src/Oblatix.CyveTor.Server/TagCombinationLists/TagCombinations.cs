using Oblatix.CyveTor.Shared.Tags;

namespace Oblatix.CyveTor.Server.TagCombinationLists;

/// <summary>
/// The parsed list of allowed tag combinations: everyone's combinations as they are, those of some users and teams
/// as "@name1|name2:combination".
/// </summary>
public static class TagCombinations
{
    /// <summary>
    /// The combinations, each tag trimmed and spelled as where it first appears (ignoring case), without repeats.
    /// Throws <see cref="InvalidTagNameException"/> for a tag that cannot be stored.
    /// </summary>
    public static string[] GetDistinctAndSingleCaseTagCombinations(Dictionary<string[], string[]> tagCombinations)
    {
        var spellings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string Normalize(string combination) => TagCombination.Split(combination).Select(tag =>
        {
            TagCombination.AssertValidTag(tag);
            return spellings.TryAdd(tag, tag) ? tag : spellings[tag];
        }).GetDisplayKey();

        return tagCombinations
            .OrderBy(kv => kv.Key.Length == 0 ? 0 : 1)
            .SelectMany(kv =>
            {
                var names = kv.Key.Select(n => n.TrimStart('@').Trim()).Where(n => n.Length > 0).ToArray();
                return kv.Value.Select(Normalize).Where(c => c.Length > 0)
                    .Select(c => names.Length == 0 ? c : $"@{string.Join('|', names)}:{c}");
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The combinations for a user: everyone's and those for the user's names or teams.
    /// </summary>
    public static string[] GetForTeamOrUser(this string[] tagCombinations, IReadOnlySet<string> usernames, IReadOnlySet<string> teamNames) =>
        tagCombinations.Select(c =>
            {
                if (!c.StartsWith('@'))
                {
                    return c;
                }

                var separator = c.IndexOf(':');
                return separator > 0 && c[1..separator].Split('|').Any(n => usernames.Contains(n) || teamNames.Contains(n)) ? c[(separator + 1)..] : null;
            })
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
