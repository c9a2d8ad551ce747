using System.Text.RegularExpressions;

namespace Oblatix.CyveTor.Server.Ai.Tagging.History;

/// <summary>
/// Distils the titles observed under each tag into keywords that distinguish the tag
/// from the others.
/// </summary>
/// <remarks>
/// Two steps happen here.
///
/// First, each application gets a boilerplate signature: the trailing segment of its
/// window titles, counted up, whose dominant value—shared by more than half the distinct
/// titles the application carries—is stripped from them, so that endings such as
/// "<c> - Mozilla Firefox</c>" or "<c> - Visual Studio Code</c>" do not turn into keywords.
///
/// Second, the inverse document frequency is computed over the tags: a term's weight is
/// its duration times <c>ln(1 + tags / tags containing the term)</c>, so a term that
/// occurs under every tag alike counts for little.
/// </remarks>
public static partial class TitleKeywordExtractor
{
    /// <summary>The fewest distinct titles an application must carry before one segment recurring in them can be read as boilerplate.</summary>
    const int MinDistinctTitlesForBoilerplate = 5;

    /// <summary>The share of an application's titles one segment must recur in before it is read as boilerplate.</summary>
    const double BoilerplateShare = 0.5;

    static readonly string[] SegmentSeparators = [" - ", " — ", " – ", " | "];

    /// <summary>Tokens that identify something on their own: an issue reference, a version number, a mix of letters and digits.</summary>
    [GeneratedRegex(@"^([\p{L}]+-\p{Nd}+|v?\p{Nd}+(\.\p{Nd}+)+|(?=.*\p{L})(?=.*\p{Nd})[\p{L}\p{Nd}.\-_]+)$", RegexOptions.CultureInvariant)]
    private static partial Regex IdentifierRegex();

    [GeneratedRegex(@"[\p{L}\p{Nd}][\p{L}\p{Nd}.\-_/#]*", RegexOptions.CultureInvariant)]
    private static partial Regex TokenRegex();

    /// <summary>
    /// Tokens are lowercased before this lookup, so entries must be lowercase.
    /// </summary>
    static readonly HashSet<string> Stopwords = new(StringComparer.Ordinal)
    {
        "the", "and", "for", "with", "from", "you", "your", "new", "how", "what", "are", "not", "all", "this", "that", "have", "has", "was", "can",
        "een", "und", "der", "die", "das", "ali", "kako", "kaj", "ker", "kot", "pri", "za", "in", "je", "so", "da", "ne", "na", "se",
    };

    /// <summary>
    /// The keywords of each tag, with the time spent under it, the most distinctive first.
    /// A tag that yields none keeps an empty list.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<SignalDuration>> Extract(
        IReadOnlyDictionary<string, IReadOnlyList<TitleUsage>> titlesByTag,
        int maxKeywordsPerTag,
        TimeSpan minTermDuration)
    {
        // Detected over the titles of all tags together, so an application's signature does not
        // depend on which tag a title fell under.
        var boilerplateByApplication = DetectBoilerplate(titlesByTag.Values);
        var durationsByTag = new Dictionary<string, Dictionary<string, TimeSpan>>(StringComparer.Ordinal);
        foreach (var (tag, titles) in titlesByTag)
            durationsByTag[tag] = CollectTermDurations(titles, boilerplateByApplication);

        // A term recurring under every tag alike discriminates nothing, so the factor
        // is computed over the tags that are actually being compared with one another.
        var tagsContainingTerm = new Dictionary<string, int>(StringComparer.Ordinal);
        // Each tag's terms are dictionary keys, so a term is counted at most once per tag.
        foreach (var durations in durationsByTag.Values)
        foreach (var term in durations.Keys)
            tagsContainingTerm[term] = tagsContainingTerm.TryGetValue(term, out var n) ? n + 1 : 1;

        var tagCount = durationsByTag.Count;
        var result = new Dictionary<string, IReadOnlyList<SignalDuration>>(StringComparer.Ordinal);
        foreach (var (tag, durations) in durationsByTag)
        {
            // Example with 3 tags and 600 s each: a term under one tag weighs 600·ln 4 ≈ 832, and
            // under all three 600·ln 2 ≈ 416. Ordinal term order breaks weight ties, so the list
            // is stable. A tag whose terms all fall below minTermDuration keeps an empty list.
            result[tag] = [.. durations
                .Where(kv => kv.Value >= minTermDuration)
                .Select(kv => (Term: kv.Key, Duration: kv.Value, Weight: kv.Value.TotalSeconds * Math.Log(1 + tagCount / (double)tagsContainingTerm[kv.Key])))
                .OrderByDescending(t => t.Weight)
                .ThenBy(t => t.Term, StringComparer.Ordinal)
                .Take(maxKeywordsPerTag)
                .Select(t => new SignalDuration(t.Term, t.Duration))];
        }

        return result;
    }

    /// <summary>
    /// For each application, the trailing segment that its titles routinely end in:
    /// present in more than half of its distinct titles. <c>null</c> where nothing
    /// recurs or where the application carries too few titles.
    /// </summary>
    static Dictionary<string, string?> DetectBoilerplate(IEnumerable<IReadOnlyList<TitleUsage>> titlesPerTag)
    {
        var distinctTitlesByApplication = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var title in titlesPerTag.SelectMany(t => t))
        {
            // Titles without an application are pooled under the empty key. CollectTermDurations
            // looks them up under the same key.
            var application = title.Application ?? string.Empty;
            if (!distinctTitlesByApplication.TryGetValue(application, out var titles))
            {
                titles = new HashSet<string>(StringComparer.Ordinal);
                distinctTitlesByApplication[application] = titles;
            }
            // Only distinct titles count here. A title seen many times, or for a long time, weighs
            // as much as one seen once.
            titles.Add(title.Title);
        }

        var result = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var (application, titles) in distinctTitlesByApplication)
        {
            // With 4 distinct titles, an application never gets a boilerplate, however uniform
            // they are.
            if (titles.Count < MinDistinctTitlesForBoilerplate)
            {
                result[application] = null;
                continue;
            }

            var dominant = titles
                .Select(LastSegment)
                .Where(segment => segment is not null)
                .GroupBy(segment => segment!, StringComparer.Ordinal)
                .Select(g => (Segment: g.Key, Count: g.Count()))
                .OrderByDescending(g => g.Count)
                .FirstOrDefault();
            // The share must be strictly more than half: of 10 titles, 6 must end alike, and 5 is
            // not enough. An empty grouping yields a null Segment and so no boilerplate.
            result[application] = dominant.Segment is not null && dominant.Count > titles.Count * BoilerplateShare
                ? dominant.Segment
                : null;
        }
        return result;
    }

    static Dictionary<string, TimeSpan> CollectTermDurations(IReadOnlyList<TitleUsage> titles, Dictionary<string, string?> boilerplateByApplication)
    {
        var result = new Dictionary<string, TimeSpan>(StringComparer.Ordinal);
        foreach (var title in titles)
        foreach (var term in Tokenize(StripBoilerplate(title.Title, boilerplateByApplication.GetValueOrDefault(title.Application ?? string.Empty))).Distinct(StringComparer.Ordinal))
            result[term] = result.TryGetValue(term, out var total) ? total + title.Duration : title.Duration;
        return result;
    }

    static string StripBoilerplate(string title, string? boilerplate)
    {
        // The boilerplate is only the text after the last separator. It is stripped only where a
        // separator directly precedes it.
        if (boilerplate is null || !title.EndsWith(boilerplate, StringComparison.Ordinal))
            return title;

        var rest = title[..^boilerplate.Length];
        foreach (var separator in SegmentSeparators)
        {
            if (!rest.EndsWith(separator, StringComparison.Ordinal))
                continue;
            // Stripping away an entire title would count its whole duration under "whatever
            // was left empty", which is not what was asked for.
            return rest[..^separator.Length] is { Length: > 0 } stripped ? stripped : title;
        }
        return title;
    }

    static string? LastSegment(string title)
    {
        var start = -1;
        var length = 0;
        foreach (var separator in SegmentSeparators)
        {
            var at = title.LastIndexOf(separator, StringComparison.Ordinal);
            // Keeps the rightmost separator, and a not-found -1 never replaces it. At equal
            // positions the separator listed first wins.
            if (at <= start)
                continue;
            start = at;
            length = separator.Length;
        }
        // A title that starts with its only separator has nothing before it, so it yields no
        // segment, just like a title without one.
        if (start <= 0)
            return null;
        var segment = title[(start + length)..];
        return segment.Length > 0 ? segment : null;
    }

    static IEnumerable<string> Tokenize(string title)
    {
        foreach (Match match in TokenRegex().Matches(title))
        {
            var trimmed = match.Value.TrimEnd('.', '-', '_', '/', '#').ToLowerInvariant();
            if (trimmed.Length == 0)
                continue;

            // Identifiers are kept whole; of the rest, stopwords, short words and plain
            // numbers carry no signal.
            if (IdentifierRegex().IsMatch(trimmed))
            {
                // Identifiers skip the checks below, so a two-character token such as "v2" is
                // kept.
                yield return trimmed;
                continue;
            }

            var hasLetter = trimmed.Any(char.IsLetter);
            if (!hasLetter || trimmed.Length < 3 || Stopwords.Contains(trimmed))
                continue;

            yield return trimmed;
        }
    }
}
