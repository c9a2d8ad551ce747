/*
 * Turns recorded activity into text and choices for an AI tagging prompt. EnrichBlock reduces each
 * grouped block and its overlapping windows to an EnrichedBlock with the longest-running
 * workplace, desktop, repository, branch and productivity, plus merged, sorted items. Those
 * enriched blocks feed token matching: DayTokens and Tokenize pick which allowed and imported tags
 * to offer, and BestMatchingTagId picks a vocabulary id. The same blocks are rendered as prompt
 * lines by AppendBlockLines, next to ProfileLine, TagsHeader and FormatDuration. The class keeps
 * no state; the only side effect is the addTag callback passed to BuildApprovedVocabulary.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Oblatix.CyveTor.Server.Ai.Tagging.Day;
using Oblatix.CyveTor.Server.Ai.Tagging.History;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Validation;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

internal static class AiTagPromptHelper
{
    /// <summary>
    /// Appears only in the header text, as the span covered by the user's own vocabulary.
    /// </summary>
    internal const int HistoryDays = 30;

    /// <summary>
    /// Cap on how many allowed tags BuildApprovedVocabulary passes on.
    /// </summary>
    internal const int MaxApprovedVocabulary = 20;

    /// <summary>
    /// Cap on imported tags passed on; TokenWeight also uses it as the weight of a numeric token.
    /// </summary>
    internal const int MaxImportedVocabulary = 10;

    internal static readonly TimeSpan AwayGap = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Number of extra groups per block that AppendBlockLines shows with titles; the rest are only
    /// counted.
    /// </summary>
    internal const int MaxExtraGroups = 5;

    /// <summary>
    /// A signal name counts as common once it appears in at least this many distinct profiles.
    /// </summary>
    private const int CommonSignalTagCount = 4;

    /// <summary>
    /// Picks the header wording from the counts BuildApprovedVocabulary returned. ImportedTotal
    /// counts only imported entries with evidence in the day. Example: AdminTotal 30, AdminShown
    /// 20, no imported, historyCount 5 gives "## TAGS (my vocabulary, last 30 days, plus my allowed
    /// tags — 20 of 30 most relevant to this day; reuse ids)".
    /// </summary>
    internal static string TagsHeader(int historyCount, ApprovedVocabulary approved)
    {
        var hasAdmin = approved.AdminTotal > 0;
        var hasImported = approved.ImportedTotal > 0;
        if (!hasAdmin && !hasImported)
        {
            return $"## TAGS (my vocabulary, last {HistoryDays} days; reuse ids)";
        }

        // The "N of M" note appears only when the allowed list was cut by the cap.
        var adminFraming = approved.AdminTotal > approved.AdminShown
            ? $" — {approved.AdminShown} of {approved.AdminTotal} most relevant to this day"
            : string.Empty;
        var approvedFraming = hasAdmin
            ? (hasImported
                ? "my allowed tags" + adminFraming + " and tags from my server"
                : "my allowed tags" + adminFraming)
            : "tags from my server";
        // With no history the "my vocabulary" clause is dropped and only the approved framing
        // remains.
        return historyCount > 0
            ? $"## TAGS (my vocabulary, last {HistoryDays} days, plus {approvedFraming}; reuse ids)"
            : "## TAGS (" + approvedFraming + "; reuse ids)";
    }

    /// <summary>
    /// Converts the date to real start and end times with the snapshot's day-start shift applied.
    /// </summary>
    internal static (DateTime Start, DateTime End) DayBounds(DateOnly date, IGlobalAppSettingsSnapshot snapshot)
    {
        var dayStartShift = snapshot.GetDayStartShift();
        return (date.RealDayStartTime(dayStartShift).ToDateTime(), date.RealDayEndTime(dayStartShift).ToDateTime());
    }

    /// <summary>
    /// Registers each chosen entry through addTag with its display key and a null profile, allowed
    /// entries first, then imported. It returns the raw and shown counts, whether any chosen
    /// allowed entry allows extra tags, and the case-insensitive keys of chosen entries that do
    /// not. Imported entries never affect that flag.
    /// </summary>
    internal static ApprovedVocabulary BuildApprovedVocabulary(
        IReadOnlyList<ApprovedTag> adminEntries,
        IReadOnlyList<ApprovedTag> importedEntries,
        IReadOnlyList<EnrichedBlock> enriched,
        Action<string, AiTagProfileModel?> addTag)
    {
        if (adminEntries.Count == 0 && importedEntries.Count == 0)
        {
            // When both lists are empty, addTag is never called.
            return ApprovedVocabulary.None;
        }

        // Imported entries are only offered when the day's activity gives evidence for them,
        // ranked like the allowed tags but with a smaller limit.
        var selectedAdmin = SelectApprovedTags(adminEntries, enriched, MaxApprovedVocabulary);
        var dayTokens = DayTokens(enriched);
        var matchedImported =
            importedEntries.Where(entry => HasImportEvidence(entry, dayTokens)).ToList();
        var selectedImported = SelectApprovedTags(matchedImported, enriched, MaxImportedVocabulary);
        var noAddition = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in selectedAdmin.Concat(selectedImported))
        {
            var full = entry.Tags.GetDisplayKey();
            addTag(full, null);
            if (!entry.AllowAdditionalTags)
            {
                noAddition.Add(full);
            }
        }

        return new ApprovedVocabulary(
            adminEntries.Count,
            selectedAdmin.Count,
            matchedImported.Count,
            selectedImported.Count,
            selectedAdmin.Any(t => t.AllowAdditionalTags),
            noAddition);
    }

    // An entry with numeric tokens of 3+ digits needs one of those among the day's tokens;
    // otherwise any shared token is enough.
    private static bool HasImportEvidence(ApprovedTag entry, HashSet<string> dayTokens)
    {
        // Example: "Project 4711 review" has the tokens Project, 4711 and review, and only 4711 is
        // specific. The entry passes only if 4711 occurs in the day, even when "review" does.
        var entryTokens = Tokenize(entry.Tags.GetDisplayKey()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var specific = entryTokens.Where(t => t.Length >= 3 && t.All(char.IsDigit)).ToList();
        return specific.Count > 0
            ? specific.Any(dayTokens.Contains)
            : entryTokens.Any(dayTokens.Contains);
    }

    /// <summary>
    /// Each entry scores the summed TokenWeight of its distinct tokens found in the day. Ties keep
    /// input order, and zero-score entries still fill the remaining slots. Example: "Ticket 12345"
    /// matching 12345 scores 10 and comes before "Sales report" matching only "report", which
    /// scores 1.
    /// </summary>
    internal static List<ApprovedTag> SelectApprovedTags(
        IReadOnlyList<ApprovedTag> approvedTags,
        IReadOnlyList<EnrichedBlock> enriched,
        int max)
    {
        var dayTokens = DayTokens(enriched);
        return approvedTags
            .Select((entry, index) => (entry, index,
                score: Tokenize(entry.Tags.GetDisplayKey())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(dayTokens.Contains)
                    .Sum(TokenWeight)))
            .OrderByDescending(x => x.score)
            .ThenBy(x => x.index)
            .Take(max)
            .Select(x => x.entry)
            .ToList();
    }

    // Activity token set for a day's blocks, matching BestMatchingTagId's token universe.
    private static HashSet<string> DayTokens(IReadOnlyList<EnrichedBlock> enriched)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var block in enriched)
        {
            foreach (var group in block.Groups)
            {
                AddTokens(tokens, group.Name);
                AddTokens(tokens, group.DocumentGroup);
                foreach (var item in group.Items)
                {
                    AddTokens(tokens, item.Name);
                }
            }
        }

        return tokens;
    }

    // Numeric tokens of 3+ digits weigh more than word tokens.
    internal static int TokenWeight(string token) =>
        token.Length >= 3 && token.All(char.IsDigit) ? MaxImportedVocabulary : 1;

    // Token overlap against every vocabulary tag and its profile signals; null when nothing matches.
    internal static string? BestMatchingTagId(
        IReadOnlyList<(string Id, string Tag, AiTagProfileModel? Profile)> vocabulary,
        IEnumerable<EnrichedBlock> blocks,
        IReadOnlySet<string>? excludeTags = null)
    {
        var blockTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var block in blocks)
        {
            foreach (var group in block.Groups)
            {
                AddTokens(blockTokens, group.Name);
                AddTokens(blockTokens, group.DocumentGroup);
                foreach (var item in group.Items)
                {
                    AddTokens(blockTokens, item.Name);
                }
            }
        }

        string? bestId = null;
        var bestScore = 0;
        foreach (var (id, tag, profile) in vocabulary)
        {
            // The "== true" treats a null exclusion set as excluding nothing; matching follows the
            // set's own comparer.
            if (excludeTags?.Contains(tag) == true)
            {
                continue;
            }

            var sources = Tokenize(tag);
            if (profile is not null)
            {
                // Profile signal names are tokenized with the same rules, so a tag can match
                // through its apps, document groups or title keywords, not only its own words.
                sources = sources.Concat((profile.Applications ?? [])
                    .Concat(profile.DocumentGroups ?? [])
                    .Concat(profile.TitleKeywords ?? [])
                    .SelectMany(signal => Tokenize(signal.Name)));
            }

            // Distinct makes a token repeated across the tag and its signals count only once.
            var score = sources.Distinct(StringComparer.OrdinalIgnoreCase).Count(blockTokens.Contains);
            if (score > bestScore)
            {
                bestScore = score;
                bestId = id;
            }
        }

        return bestId;
    }

    internal static void AddTokens(HashSet<string> tokens, string? text)
    {
        foreach (var token in Tokenize(text))
        {
            tokens.Add(token);
        }
    }

    /// <summary>
    /// Splits on runs of anything other than letters and decimal digits, then drops pieces shorter
    /// than 3. That also removes the empty pieces at the edges. Example: "C# app.v2 (2024)" yields
    /// "app" and "2024".
    /// </summary>
    internal static IEnumerable<string> Tokenize(string? text) => string.IsNullOrEmpty(text)
        ? []
        : Regex.Split(text, @"[^\p{L}\p{Nd}]+").Where(t => t.Length >= 3);

    // Total seconds of consecutive blocks starting at index with the given productivity
    internal static double FlipRunSeconds(IReadOnlyList<EnrichedBlock> enriched, int index, string productivity)
    {
        double seconds = 0;
        for (var i = index; i < enriched.Count; i++)
        {
            if (!string.Equals(enriched[i].Productivity, productivity, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            seconds += enriched[i].DurationSeconds;
        }

        return seconds;
    }

    // Signal names generic enough to appear in most profiles — excluded from per-tag signals and matching
    internal static HashSet<string> CommonSignalTokens(IEnumerable<AiTagProfileModel?> profiles)
    {
        var totalPresentation = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in profiles)
        {
            if (profile is null)
            {
                continue;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var signal in (profile.Applications ?? [])
                .Concat(profile.DocumentGroups ?? [])
                .Concat(profile.TitleKeywords ?? []))
            {
                var name = signal.Name;
                if (name is { Length: > 0 })
                {
                    seen.Add(signal.Name);
                }
            }

            foreach (var name in seen)
            {
                totalPresentation[name] = totalPresentation.GetValueOrDefault(name) + 1;
            }
        }

        return totalPresentation
            .Where(kv => kv.Value >= CommonSignalTagCount)
            .Select(kv => kv.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Produces "id tag | total | apps: … | in: … | kw: … | git: repo#branch | cat: a, b". It uses
    /// the first 3, 4 and 5 signal names, only the first repository and branch, and at most two
    /// non-empty categories.
    /// </summary>
    internal static string ProfileLine(string id, string tag, AiTagProfileModel profile, HashSet<string> commonTokens)
    {
        var sb = new StringBuilder();
        sb.Append(id).Append(' ').Append(tag);
        sb.Append(" | ").Append(FormatDuration(TimeSpan.FromSeconds(profile.TotalDurationSeconds)));
        AppendSignals(sb, "apps", profile.Applications, 3, commonTokens);
        AppendSignals(sb, "in", profile.DocumentGroups, 4, commonTokens);
        AppendSignals(sb, "kw", profile.TitleKeywords, 5, commonTokens);
        var repo = profile.GitRepositories is { Count: > 0 } r ? ShortRepoName(r[0].Name) : null;
        var branch = profile.GitBranches is { Count: > 0 } b ? b[0].Name : null;
        if (repo is not null || branch is not null)
        {
            // With only a branch, the null repo appends nothing, giving "git: #branch".
            sb.Append(" | git: ").Append(repo)
                .Append(branch is not null ? "#" + branch : "");
        }

        if (profile.Categories is { Count: > 0 })
        {
            var cats = string.Join(", ", profile.Categories.Select(c => c.Category).Where(c => !string.IsNullOrEmpty(c)).Take(2));
            if (cats.Length > 0)
            {
                sb.Append(" | cat: ").Append(cats);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Common names are dropped from the first `take` names. If fewer than two remain, the first
    /// two names are shown, common or not. Example: [browser, editor, Foo] with browser and editor
    /// common leaves [Foo], so "browser, editor" is shown instead.
    /// </summary>
    private static void AppendSignals(
        StringBuilder sb,
        string label,
        IReadOnlyList<AiTagProfileSignalModel>? signals,
        int take,
        HashSet<string> commonTokens)
    {
        if (signals is not { Count: > 0 })
        {
            return;
        }

        var names = signals.Take(take).Select(s => s.Name).ToList();
        var distinct = names.Where(n => !commonTokens.Contains(n)).ToList();
        if (distinct.Count < 2)
        {
            distinct = names.Take(2).ToList();
        }

        sb.Append(" | ").Append(label).Append(": ").Append(string.Join(", ", distinct));
    }

    /// <summary>
    /// Example: Name "Editor", DocumentGroup "proj", Category "Dev" gives "Editor/proj | Dev". When
    /// Name is null the document group becomes the label and is not repeated; with both null the
    /// label is "?".
    /// </summary>
    internal static string GroupLabel(CleanedGroup group)
    {
        var label = group.Name ?? group.DocumentGroup ?? "?";
        if (group.DocumentGroup is not null && !string.Equals(group.DocumentGroup, label, StringComparison.Ordinal))
        {
            label += "/" + group.DocumentGroup;
        }

        if (group.Category is not null)
        {
            label += " | " + group.Category;
        }

        return label;
    }

    /// <summary>
    /// Shows at most three items that have a name or document name, each with a right-aligned
    /// four-character duration. Unnamed items are skipped but still counted in the "+N more" line.
    /// Example: 5 items, one unnamed, MoreItemCount 2 gives 3 lines and "+4 more".
    /// </summary>
    internal static void AppendTitleLines(List<string> lines, CleanedGroup group, string indent)
    {
        var shown = 0;
        foreach (var item in group.Items)
        {
            var name = string.IsNullOrEmpty(item.Name) ? item.DocumentName : item.Name;
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            if (shown == 3)
            {
                break;
            }

            var durationText = FormatDuration(TimeSpan.FromSeconds(item.DurationSeconds)).PadLeft(4);
            lines.Add(indent + durationText + "  " + name);
            shown++;
        }

        var more = group.Items.Count - shown + (group.MoreItemCount ?? 0);
        if (more > 0)
        {
            lines.Add($"{indent}+{more} more");
        }
    }

    /// <summary>
    /// Example: a 7-minute gap starting at 12:30 renders as "-- 12:30 7m away --".
    /// </summary>
    internal static string AwayLine(Interval gap) =>
        $"-- {gap.Start:HH\\:mm} {FormatDuration(gap.End - gap.Start)} away --";

    /// <summary>
    /// The header line starts with blockId, or with the indent when there is none. Time and
    /// duration come from interval rather than from the block, so the caller decides the span
    /// shown. The first group is the main group, shown with its titles; later groups are extras.
    /// </summary>
    internal static void AppendBlockLines(List<string> lines, string? blockId, string indent, EnrichedBlock block, Interval interval)
    {
        var main = new StringBuilder();
        if (blockId is not null)
        {
            main.Append(blockId).Append(' ');
        }
        else
        {
            main.Append(indent);
        }

        main.Append(interval.Start.ToString("HH:mm", CultureInfo.InvariantCulture))
            .Append(' ')
            .Append(FormatDuration(interval.End - interval.Start));
        var mainGroup = block.Groups.Count > 0 ? block.Groups[0] : null;
        if (mainGroup is not null)
        {
            main.Append(' ').Append(GroupLabel(mainGroup));
        }

        if (GitLabel(block.GitRepo, block.GitBranch) is { } git)
        {
            main.Append(" git=").Append(git);
        }

        if (block.Workplace is not null)
        {
            main.Append(" wp=").Append(block.Workplace);
        }

        if (block.VirtualDesktop is not null)
        {
            main.Append(" vd=").Append(block.VirtualDesktop);
        }

        lines.Add(main.ToString());
        if (mainGroup is not null)
        {
            AppendTitleLines(lines, mainGroup, indent + "  ");
        }

        // Extra groups: show the most substantial few with their titles, summarize the rest
        var extras = block.Groups.Skip(1).ToList();
        IReadOnlyList<CleanedGroup> extrasList = extras;
        // Picks the indexes of the MaxExtraGroups longest extras; the loop below then prints them
        // in their original order. The sort is stable, so earlier groups win ties.
        var shown = new HashSet<int>(
            Enumerable.Range(0, extrasList.Count).OrderByDescending(i => GroupSeconds(extrasList[i])).Take(MaxExtraGroups));
        var hiddenCount = 0;
        var hiddenSeconds = 0;
        for (var i = 0; i < extrasList.Count; i++)
        {
            if (shown.Contains(i))
            {
                lines.Add(indent + "  + " + GroupLabel(extrasList[i]));
                AppendTitleLines(lines, extrasList[i], indent + "    ");
            }
            else
            {
                hiddenCount++;
                hiddenSeconds += GroupSeconds(extrasList[i]);
            }
        }

        if (hiddenCount > 0)
        {
            lines.Add($"{indent}  +{hiddenCount} more sites/documents ({FormatDuration(TimeSpan.FromSeconds(hiddenSeconds))})");
        }
    }

    /// <summary>
    /// Includes the time of hidden items, so the ranking matches the group's full duration.
    /// </summary>
    private static int GroupSeconds(CleanedGroup group) =>
        group.Items.Sum(i => i.DurationSeconds) + (group.MoreItemsDurationSeconds ?? 0);

    /// <summary>
    /// Example: repo "team/app.git/" with branch "main" gives "app#main"; a branch alone gives
    /// "#main".
    /// </summary>
    internal static string? GitLabel(string? repo, string? branch)
    {
        var short_ = repo is not null ? ShortRepoName(repo) : null;
        if (short_ is null && branch is null)
        {
            return null;
        }

        return short_ + (branch is not null ? "#" + branch : "");
    }

    /// <summary>
    /// Removes trailing slashes, keeps the last '/'-separated segment and drops a ".git" suffix in
    /// any case.
    /// </summary>
    private static string ShortRepoName(string repo)
    {
        var trimmed = repo.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        var name = slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
        return name.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }

    /// <summary>
    /// Under a minute, seconds are truncated (59.9s gives "59s"). Minutes are rounded with
    /// Math.Round's round-half-to-even, so 59.5 minutes gives "60m", not "1h". Example: 200.4
    /// minutes rounds to 200 and gives "3h20m"; 120 gives "2h".
    /// </summary>
    internal static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalSeconds < 60)
        {
            return $"{(int)duration.TotalSeconds}s";
        }

        if (duration.TotalMinutes < 60)
        {
            return $"{(int)Math.Round(duration.TotalMinutes)}m";
        }

        var totalMinutes = (int)Math.Round(duration.TotalMinutes);
        var hours = totalMinutes / 60;
        var minutes = totalMinutes % 60;
        return minutes == 0 ? $"{hours}h" : $"{hours}h{minutes}m";
    }

    /// <summary>
    /// Clips each window to the block and skips windows with no overlap. Overlap seconds are summed
    /// per workplace, desktop, repository and branch, and the value with the most seconds wins.
    /// Example: 10 minutes on desktop A and 5 on B gives A. DurationSeconds is taken from the block
    /// as given.
    /// </summary>
    internal static EnrichedBlock EnrichBlock(GroupedActivityBlockModel block, IReadOnlyList<AiTagWindow> windows)
    {
        var workplaces = new Dictionary<string, double>(StringComparer.Ordinal);
        var desktops = new Dictionary<string, double>(StringComparer.Ordinal);
        var repos = new Dictionary<string, double>(StringComparer.Ordinal);
        var branches = new Dictionary<string, double>(StringComparer.Ordinal);

        foreach (var window in windows)
        {
            var start = window.StartTime > block.Start ? window.StartTime : block.Start;
            var end = window.EndTime < block.End ? window.EndTime : block.End;
            var seconds = (end - start).TotalSeconds;
            if (seconds <= 0)
            {
                continue;
            }

            AddDuration(workplaces, window.Workplace, seconds);
            AddDuration(desktops, window.VirtualDesktop, seconds);
            AddDuration(repos, window.GitRepository, seconds);
            AddDuration(branches, window.GitBranch, seconds);
        }

        return new EnrichedBlock(
            block.Start,
            block.End,
            block.DurationSeconds,
            Dominant(workplaces),
            Dominant(desktops),
            Dominant(repos),
            Dominant(branches),
            DominantProductivity(block.Groups),
            block.Groups.Select(CleanGroup).ToList());
    }

    /// <summary>
    /// Only the exact values "Productive" and "Unproductive" are weighed, including the time of
    /// hidden items. Returns null when no group has either value.
    /// </summary>
    private static string? DominantProductivity(IReadOnlyList<GroupedActivityBlockGroupModel>? groups)
    {
        var byValue = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups ?? [])
        {
            if (group.Productivity is "Productive" or "Unproductive")
            {
                var seconds = group.Items.Sum(i => (double)i.DurationSeconds) + (group.MoreItemsDurationSeconds ?? 0);
                AddDuration(byValue, group.Productivity, seconds);
            }
        }

        return Dominant(byValue);
    }

    // Strip occurrence counters, sum duplicate items, longest first
    private static CleanedGroup CleanGroup(GroupedActivityBlockGroupModel group)
    {
        // The key is the stripped name plus the document name, kept only when it differs from that
        // name. So "(2) Inbox" and "(3) Inbox" merge into one "Inbox" item with summed seconds.
        var secondsByItem = new Dictionary<(string? Name, string? Document), int>();
        var order = new List<(string? Name, string? Document)>();
        foreach (var item in group.Items)
        {
            var name = StripCounterPrefix(item.Name);
            var document = item.DocumentName is { } d && !string.Equals(d, name, StringComparison.Ordinal)
                ? d
                : null;
            var key = (name, document);
            if (secondsByItem.TryGetValue(key, out var existing))
            {
                secondsByItem[key] = existing + item.DurationSeconds;
            }
            else
            {
                secondsByItem[key] = item.DurationSeconds;
                order.Add(key);
            }
        }

        // The sort is stable, so items with equal totals stay in first-seen order.
        var items = order
            .Select(k => new CleanedItem(k.Name, k.Document, secondsByItem[k]))
            .OrderByDescending(i => i.DurationSeconds)
            .ToList();
        return new CleanedGroup(
            group.Name,
            group.DocumentGroup,
            group.Category,
            items,
            group.MoreItemCount,
            group.MoreItemsDurationSeconds);
    }

    // Strips a CyveTor occurrence counter like "(2) Title" / "(23)  Title"
    private static string? StripCounterPrefix(string? title)
    {
        if (string.IsNullOrEmpty(title) || title[0] != '(')
        {
            return title;
        }

        var i = 1;
        while (i < title.Length && char.IsDigit(title[i]))
        {
            i++;
        }

        // Needs at least one digit followed by ')'. Example: "(a) x" and "(12" come back
        // unchanged.
        if (i == 1 || i >= title.Length || title[i] != ')')
        {
            return title;
        }

        i++;
        while (i < title.Length && title[i] == ' ')
        {
            i++;
        }

        // A counter with nothing after it, like "(5) ", returns the original title rather than an
        // empty string.
        return i < title.Length ? title[i..] : title;
    }

    /// <summary>
    /// Null or empty values are never recorded, so they can never become dominant.
    /// </summary>
    private static void AddDuration(Dictionary<string, double> byValue, string? value, double seconds)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        byValue[value] = byValue.GetValueOrDefault(value) + seconds;
    }

    /// <summary>
    /// Starting from 0 with a strict "&gt;" means only a positive total can win. Ties go to
    /// whichever value the dictionary enumerates first.
    /// </summary>
    private static string? Dominant(Dictionary<string, double> byValue)
    {
        string? best = null;
        double bestSeconds = 0;
        foreach (var (value, seconds) in byValue)
        {
            if (seconds > bestSeconds)
            {
                bestSeconds = seconds;
                best = value;
            }
        }

        return best;
    }

    /// <summary>
    /// Reads the display language from the user-scoped settings snapshot.
    /// </summary>
    internal static string DisplayLanguageName(GlobalAppSettings settings, int userId) =>
        DisplayLanguageName(settings.GetSnapshot(SettingsScopes.User(userId)).GetDisplayLanguage());

    /// <summary>
    /// Matches the code case-insensitively; null or empty means English. An unknown code is
    /// returned as given, so "PT" gives "Portuguese" but "xx" stays "xx".
    /// </summary>
    internal static string DisplayLanguageName(string? code) => (code?.ToLowerInvariant()) switch
    {
        "sl" => "Slovenian",
        "de" => "German",
        "it" => "Italian",
        "ru" => "Russian",
        "ja" => "Japanese",
        "ko" => "Korean",
        "cs" => "Czech",
        "pt" => "Portuguese",
        "zh-hans" => "Simplified Chinese",
        "zh-hant" => "Traditional Chinese",
        "es" => "Spanish",
        "fr" => "French",
        "da" => "Danish",
        "fi" => "Finnish",
        "hr" => "Croatian",
        "hu" => "Hungarian",
        "lt" => "Lithuanian",
        "nl" => "Dutch",
        "pl" => "Polish",
        "ro" => "Romanian",
        "sk" => "Slovak",
        "sv" => "Swedish",
        "tr" => "Turkish",
        "uk" => "Ukrainian",
        "en" or null or "" => "English",
        _ => code,
    };
}
