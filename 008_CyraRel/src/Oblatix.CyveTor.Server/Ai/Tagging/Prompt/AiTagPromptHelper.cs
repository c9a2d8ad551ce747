/*
 * Builds the text pieces of a per-day tagging prompt from activity data. EnrichBlock turns a raw
 * grouped activity block and its overlapping windows into an EnrichedBlock. That block carries the
 * dominant workplace, virtual desktop, git repository, branch and productivity, plus groups with
 * duplicate items merged. The enriched blocks then feed three consumers: token-overlap scoring
 * that selects approved tags (SelectApprovedTags, BuildApprovedVocabulary), deterministic matching
 * against history tags (BestMatchingTagId), and the compact line renderers (AppendBlockLines,
 * ProfileLine). CommonSignalTokens finds signal names shared by many profiles, and ProfileLine
 * takes that set to hide them. The class holds no mutable state; all members are static and share
 * only the constants.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Oblatix.CyveTor.Server.Ai.Tagging.Day;
using Oblatix.CyveTor.Server.Ai.Tagging.History;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Validation;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

/// <summary>
/// Shared building blocks for the per-day tagging prompt: running-history
/// context, approved-tag selection, and prompt-language mapping.
/// </summary>
internal static class AiTagPromptHelper
{
    /// <summary>
    /// Days of tagging history the prompt is allowed to learn from.
    /// Also drives the prompt copy ("last N days").
    /// </summary>
    internal const int HistoryDays = 30;

    /// <summary>
    /// Upper bound on how many tags from the first list passed to BuildApprovedVocabulary are kept
    /// after ranking.
    /// </summary>
    internal const int MaxApprovedVocabulary = 20;

    /// <summary>
    /// Upper bound for the second list in BuildApprovedVocabulary, and also the weight TokenWeight
    /// gives to a numeric token.
    /// </summary>
    internal const int MaxImportedVocabulary = 10;

    /// <summary>
    /// Number of non-primary groups in a block that AppendBlockLines renders individually; the
    /// remainder is folded into one summary line.
    /// </summary>
    internal const int MaxExtraGroups = 5;

    /// <summary>Switching away then back within this gap counts as one "away" period.</summary>
    internal static readonly TimeSpan AwayGap = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The importedTotal argument only controls whether the history phrase appears, independently
    /// of the vocabulary counts. Example: importedTotal 12, AdminTotal 35, AdminShown 20,
    /// ImportedTotal 0 gives "## TAGS (my vocabulary, last 30 days, plus my allowed tags — 20 of 35
    /// most relevant to this day; reuse ids)".
    /// </summary>
    internal static string TagsHeader(int importedTotal, ApprovedVocabulary vocabulary)
    {
        var hasApproved = vocabulary.AdminTotal > 0;
        var hasImported = vocabulary.ImportedTotal > 0;
        // With neither kind of vocabulary, only the history wording is used, whatever
        // importedTotal is.
        if (!hasApproved && !hasImported)
        {
            return $"## TAGS (my vocabulary, last {HistoryDays} days; reuse ids)";
        }

        // The "N of M" note appears only when ranking actually dropped some tags.
        var approvedNote = vocabulary.AdminTotal > vocabulary.AdminShown
            ? $" — {vocabulary.AdminShown} of {vocabulary.AdminTotal} most relevant to this day"
            : "";

        var description = hasApproved
            ? hasImported
                ? "my allowed tags" + approvedNote + " and tags from my server"
                : "my allowed tags" + approvedNote
            : "tags from my server";

        // When importedTotal is zero or negative, the header describes only the allowed/server
        // tags and omits the "last N days" history phrase.
        return importedTotal <= 0
            ? $"## TAGS ({description}; reuse ids)"
            : $"## TAGS (my vocabulary, last {HistoryDays} days, plus {description}; reuse ids)";
    }

    /// <summary>Real start/end timestamps of a process day for history lookup.</summary>
    internal static (DateTime Start, DateTime End) DayBounds(DateOnly day, IGlobalAppSettingsSnapshot settings)
    {
        // Bounds come from the configured day-start shift, so a process day need not run from
        // midnight to midnight.
        var shift = settings.GetDayStartShift();
        var start = day.RealDayStartTime(shift).ToDateTime();
        var end = day.RealDayEndTime(shift).ToDateTime();
        return (start, end);
    }

    /// <summary>
    /// Ranks the first list by overlap with the day and keeps up to 20. The second list is kept
    /// only where a tag has evidence in the day, and up to 10 of those survive. Each kept tag's
    /// display key is passed to lookup with a null profile. Keys of tags that disallow additional
    /// tags are collected as exclusive.
    /// </summary>
    internal static ApprovedVocabulary BuildApprovedVocabulary(
        IReadOnlyList<ApprovedTag> importedTags,
        IReadOnlyList<ApprovedTag> aimedTags,
        IReadOnlyList<EnrichedBlock> blocks,
        Action<string, AiTagProfileModel?> lookup)
    {
        // Nothing to select from, so the shared empty vocabulary is returned without tokenising
        // the day.
        if (importedTags.Count == 0 && aimedTags.Count == 0)
        {
            return ApprovedVocabulary.None;
        }

        var importedSelected = SelectApprovedTags(importedTags, blocks, MaxApprovedVocabulary);
        var dayTokens = DayTokens(blocks);

        // Unlike the first list, tags here with no matching token are dropped entirely rather than
        // just ranked low.
        var aimedWithEvidence = aimedTags.Where(t => HasImportEvidence(t, dayTokens)).ToList();
        var aimedSelected = SelectApprovedTags(aimedWithEvidence, blocks, MaxImportedVocabulary);

        // Case-insensitive, so display keys differing only in letter case count as one exclusive
        // key.
        var exclusive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var tag in importedSelected.Concat(aimedSelected))
        {
            var key = TagUtil.GetDisplayKey(tag.Tags);
            lookup(key, null);
            if (!tag.AllowAdditionalTags)
            {
                exclusive.Add(key);
            }
        }

        return new ApprovedVocabulary(
            importedTags.Count,
            importedSelected.Count,
            aimedWithEvidence.Count,
            aimedSelected.Count,
            importedSelected.Any(tag => tag.AllowAdditionalTags),
            exclusive);
    }

    /// <summary>
    /// Evidence rule: if the key contains numbers of three or more digits, at least one of those
    /// numbers must occur in the day; otherwise any shared word is enough. Example: key "Fix login
    /// 4512" needs "4512" in the day; a matching "login" alone does not count.
    /// </summary>
    private static bool HasImportEvidence(ApprovedTag tag, HashSet<string> dayTokens)
    {
        var keyTokens = Tokenize(TagUtil.GetDisplayKey(tag.Tags)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var numberTokens = keyTokens.Where(t => t.Length >= 3 && t.All(char.IsDigit)).ToList();
        if (numberTokens.Count > 0)
        {
            return numberTokens.Any(dayTokens.Contains);
        }

        return keyTokens.Any(dayTokens.Contains);
    }

    /// <summary>
    /// Score is the sum of TokenWeight over the tag's distinct key tokens found in the day. Ties
    /// keep the input order through the rank. Zero-score tags can still fill the cap. Example: a
    /// key matching "4512" scores 10 and outranks one matching "login" and "page", which scores 2.
    /// </summary>
    internal static List<ApprovedTag> SelectApprovedTags(IReadOnlyList<ApprovedTag> approved, IReadOnlyList<EnrichedBlock> blocks, int cap)
    {
        var dayTokens = DayTokens(blocks);

        return approved
            .Select((tag, rank) => (Tag: tag, Rank: rank, Score: Tokenize(TagUtil.GetDisplayKey(tag.Tags)).Distinct(StringComparer.OrdinalIgnoreCase).Where(dayTokens.Contains).Sum(TokenWeight)))
            .OrderByDescending(x => x.Score).ThenBy(x => x.Rank)
            .Take(cap)
            .Select(x => x.Tag)
            .ToList();
    }

    /// <summary>
    /// Collects tokens from every group name, document group and item name; item document names are
    /// not included.
    /// </summary>
    private static HashSet<string> DayTokens(IReadOnlyList<EnrichedBlock> blocks)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var block in blocks)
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

    /// <summary>Tokens that are only digits (issue ids, PR numbers) are worth more than generic title keywords.</summary>
    internal static int TokenWeight(string token) =>
        token.Length >= 3 && token.All(char.IsDigit) ? MaxImportedVocabulary : 1;

    /// <summary>
    /// Tokenises the group/window names, then scores every history tag against
    /// those tokens and returns <c>tag-id</c> of the best match (or <c>null</c>
    /// when nothing overlaps). Deterministic string‑overlap, no AI involved.
    /// </summary>
    internal static string? BestMatchingTagId(
        IReadOnlyList<(string TagId, string TagKey, AiTagProfileModel? Profile)> profiles,
        IEnumerable<EnrichedBlock> blocks,
        IReadOnlySet<string>? commonTokens = null)
    {
        // Builds the same token set as DayTokens, but accepts any enumerable of blocks.
        var dayTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var block in blocks)
        {
            foreach (var group in block.Groups)
            {
                AddTokens(dayTokens, group.Name);
                AddTokens(dayTokens, group.DocumentGroup);
                foreach (var item in group.Items)
                {
                    AddTokens(dayTokens, item.Name);
                }
            }
        }

        string? best = null;
        // Starting at zero means a profile needs at least one overlapping token to be chosen, and
        // with strict comparison the earliest profile wins a tie.
        var bestScore = 0;
        foreach (var (tagId, tagKey, profile) in profiles)
        {
            // The whole tag key is compared with the common set here, not its individual tokens.
            if (commonTokens?.Contains(tagKey) == true)
            {
                continue;
            }

            IEnumerable<string> profileTokens = Tokenize(tagKey);
            if (profile is not null)
            {
                // Profile tokens come from the key plus the names of applications, document groups
                // and title keywords; missing lists are treated as empty.
                profileTokens = profileTokens
                    .Concat(((profile.Applications ?? []).Concat(profile.DocumentGroups ?? []).Concat(profile.TitleKeywords ?? []))
                        .SelectMany(s => Tokenize(s.Name)));
            }

            // Distinct so a word repeated across signals counts once toward the score.
            var score = profileTokens.Distinct(StringComparer.OrdinalIgnoreCase).Count(dayTokens.Contains);
            if (score > bestScore)
            {
                bestScore = score;
                best = tagId;
            }
        }

        return best;
    }

    internal static void AddTokens(HashSet<string> tokens, string? text)
    {
        foreach (var token in Tokenize(text))
        {
            tokens.Add(token);
        }
    }

    /// <summary>
    /// Splits on runs of anything that is not a letter or decimal digit and drops pieces shorter
    /// than 3 characters. Example: "PR #42: fix-auth" becomes "fix" and "auth". Null or empty input
    /// yields no tokens. The result is lazy, so it is re-evaluated each time it is enumerated.
    /// </summary>
    internal static IEnumerable<string> Tokenize(string? text)
    {
        return string.IsNullOrEmpty(text)
            ? []
            : Regex.Split(text, @"[^\p{L}\p{Nd}]+").Where(t => t.Length >= 3);
    }

    /// <summary>How long the productivity run starting at <paramref name="index"/> lasts.</summary>
    internal static double FlipRunSeconds(IReadOnlyList<EnrichedBlock> blocks, int index, string productivity)
    {
        // Sums consecutive block durations from index onward while productivity matches
        // case-insensitively, stopping at the first different block. An index at or past the end
        // returns 0.
        var total = 0d;
        for (var i = index; i < blocks.Count; i++)
        {
            if (!string.Equals(blocks[i].Productivity, productivity, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            total += blocks[i].DurationSeconds;
        }

        return total;
    }

    /// <summary>
    /// Counts each signal name whole, not tokenised and case-insensitive, once per profile. It
    /// returns names found in at least CommonSignalTagCount profiles. Null profiles are skipped.
    /// </summary>
    internal static HashSet<string> CommonSignalTokens(IEnumerable<AiTagProfileModel> profiles)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in profiles)
        {
            if (profile is null)
            {
                continue;
            }

            // Per-profile set so a name listed under several signal kinds in one profile is
            // counted once.
            var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var signals = (profile.Applications ?? []).Concat(profile.DocumentGroups ?? []).Concat(profile.TitleKeywords ?? []);
            foreach (var signal in signals)
            {
                if (signal.Name is { Length: > 0 })
                {
                    tokens.Add(signal.Name);
                }
            }

            foreach (var token in tokens)
            {
                counts[token] = counts.GetValueOrDefault(token) + 1;
            }
        }

        return counts
            .Where(pair => pair.Value >= CommonSignalTagCount)
            .Select(pair => pair.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Produces one line such as "t3 client-work | 2h30m | apps: … | in: … | kw: … | git: app#main
    /// | cat: …". It shows up to 3 apps, 4 document groups and 5 keywords, filtered through
    /// commonTokens. Only the first repository and branch are used, with up to two non-empty
    /// categories.
    /// </summary>
    internal static string ProfileLine(string id, string key, AiTagProfileModel profile, HashSet<string> commonTokens)
    {
        var sb = new StringBuilder();
        sb.Append(id).Append(' ').Append(key);
        sb.Append(" | ").Append(FormatDuration(TimeSpan.FromSeconds(profile.TotalDurationSeconds)));
        AppendSignals(sb, "apps", profile.Applications, 3, commonTokens);
        AppendSignals(sb, "in", profile.DocumentGroups, 4, commonTokens);
        AppendSignals(sb, "kw", profile.TitleKeywords, 5, commonTokens);
        var repo = profile.GitRepositories is { Count: > 0 } r ? ShortRepoName(r[0].Name) : null;
        var branch = profile.GitBranches is { Count: > 0 } b ? b[0].Name : null;
        if (repo is not null || branch is not null)
        {
            // With no repository but a branch, this yields "git: #branch".
            sb.Append(" | git: ").Append(repo).Append(branch is not null ? "#" + branch : "");
        }

        if (profile.Categories is { Count: > 0 })
        {
            var cats = string.Join(", ", profile.Categories.Select(t => t.Category).Where(c => !string.IsNullOrEmpty(c)).Take(2));
            if (cats.Length > 0)
            {
                sb.Append(" | cat: ").Append(cats);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Takes the first count names and removes common ones. If fewer than two distinctive names
    /// remain, it falls back to the first two names regardless. Example: [Chrome, Slack, Code] with
    /// Chrome and Slack common leaves only Code, so "Chrome, Slack" is printed instead.
    /// </summary>
    private static void AppendSignals(StringBuilder sb, string label, IReadOnlyList<AiTagProfileSignalModel>? signals, int count, HashSet<string> commonTokens)
    {
        if (signals is not { Count: > 0 })
        {
            return;
        }

        var names = signals.Take(count).Select(s => s.Name).ToList();
        var distinctive = names.Where(n => !commonTokens.Contains(n)).ToList();
        if (distinctive.Count < 2)
        {
            distinctive = names.Take(2).ToList();
        }

        sb.Append(" | ").Append(label).Append(": ").Append(string.Join(", ", distinctive));
    }

    internal static string GroupLabel(CleanedGroup group)
    {
        // Falls back to DocumentGroup when Name is null. The DocumentGroup is then equal to the
        // label, so it is not appended a second time. Example: Name "Chrome", DocumentGroup
        // "github.com", Category "Dev" gives "Chrome/github.com | Dev".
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
    /// Prints at most three titles, preferring Name over DocumentName. Items arrive already sorted
    /// by duration from CleanGroup. Untitled items are skipped, not shown, yet still counted in the
    /// "+N more" tail along with MoreItemCount.
    /// </summary>
    internal static void AppendTitleLines(List<string> lines, CleanedGroup group, string indent)
    {
        var shown = 0;
        foreach (var item in group.Items)
        {
            var title = string.IsNullOrEmpty(item.Name) ? item.DocumentName : item.Name;
            if (string.IsNullOrEmpty(title))
            {
                continue;
            }

            if (shown == 3)
            {
                break;
            }

            // Padding to four characters right-aligns short durations such as "5m" under longer
            // ones.
            var dur = FormatDuration(TimeSpan.FromSeconds(item.DurationSeconds)).PadLeft(4);
            lines.Add(indent + dur + "  " + title);
            shown++;
        }

        var rest = group.Items.Count - shown;
        if (group.MoreItemCount is { } more)
        {
            rest += more;
        }

        if (rest > 0)
        {
            lines.Add($"{indent}+{rest} more");
        }
    }

    /// <summary>
    /// Example: a gap from 10:05 to 10:17 renders as "-- 10:05 12m away --".
    /// </summary>
    internal static string AwayLine(Interval gap) =>
        $"-- {gap.Start:HH\\:mm} {FormatDuration(gap.End - gap.Start)} away --";

    /// <summary>
    /// Writes a header line: the number, or the indent when no number is given, then start time,
    /// duration, primary group label and optional git/wp/vd markers. The primary group's titles
    /// follow. Then come up to MaxExtraGroups further groups, picked by total seconds, and one line
    /// summarising the hidden remainder.
    /// </summary>
    internal static void AppendBlockLines(List<string> lines, string? number, string indent, EnrichedBlock block, Interval interval)
    {
        var line = new StringBuilder();
        if (number is not null)
        {
            line.Append(number).Append(' ');
        }
        else
        {
            line.Append(indent);
        }

        line.Append(interval.Start.ToString("HH:mm", CultureInfo.InvariantCulture)).Append(' ')
            .Append(FormatDuration(interval.End - interval.Start));
        var primary = block.Groups.Count > 0 ? block.Groups[0] : null;
        if (primary is not null)
        {
            line.Append(' ').Append(GroupLabel(primary));
        }

        var git = GitLabel(block.GitRepo, block.GitBranch);
        if (git is not null)
        {
            line.Append(" git=").Append(git);
        }

        if (block.Workplace is not null)
        {
            line.Append(" wp=").Append(block.Workplace);
        }

        if (block.VirtualDesktop is not null)
        {
            line.Append(" vd=").Append(block.VirtualDesktop);
        }

        lines.Add(line.ToString());

        if (primary is not null)
        {
            AppendTitleLines(lines, primary, indent + "  ");
        }

        // Document groups (sites, files) ranked by duration: name the heaviest,
        // fold the long tail, so the window fits a small local model's context.
        IReadOnlyList<CleanedGroup> extras = [.. block.Groups.Skip(1)];
        // Only indices are ranked, so the chosen groups are still printed in their original order
        // rather than by duration.
        var shownGroups = new HashSet<int>(
            Enumerable.Range(0, extras.Count)
                .OrderByDescending(i => GroupSeconds(extras[i]))
                .Take(MaxExtraGroups));

        var hiddenGroups = 0;
        var hiddenDuration = 0;
        for (var i = 0; i < extras.Count; i++)
        {
            if (shownGroups.Contains(i))
            {
                lines.Add(indent + "  + " + GroupLabel(extras[i]));
                AppendTitleLines(lines, extras[i], indent + "    ");
            }
            else
            {
                hiddenGroups++;
                hiddenDuration += GroupSeconds(extras[i]);
            }
        }

        if (hiddenGroups > 0)
        {
            lines.Add($"{indent}  +{hiddenGroups} more sites/documents ({FormatDuration(TimeSpan.FromSeconds(hiddenDuration))})");
        }
    }

    /// <summary>
    /// Includes the duration of items already folded into MoreItemsDurationSeconds, so hidden tails
    /// still weigh in ranking.
    /// </summary>
    private static int GroupSeconds(CleanedGroup group) =>
        group.Items.Sum(x => x.DurationSeconds) + (group.MoreItemsDurationSeconds ?? 0);

    /// <summary>
    /// Example: repo "team/app.git/" and branch "main" give "app#main"; a branch with no repository
    /// gives "#main".
    /// </summary>
    internal static string? GitLabel(string? repo, string? branch)
    {
        var r = repo is null ? null : ShortRepoName(repo);
        if (r is null && branch is null)
        {
            return null;
        }

        return r + (branch is not null ? "#" + branch : "");
    }

    private static string ShortRepoName(string repo)
    {
        // Trailing slashes are removed first so the last path segment is the name; a ".git" suffix
        // is then dropped case-insensitively.
        var trimmed = repo.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        var name = slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
        return name.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }

    /// <summary>
    /// Under a minute, seconds are truncated; under an hour, minutes are rounded; otherwise whole
    /// hours are followed by the rounded remaining minutes. Examples: 89 s gives "1m"; 2 h 29 min
    /// 40 s gives "2h30m"; exactly 2 h gives "2h".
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

        var h = (int)duration.TotalHours;
        var m = (int)Math.Round(duration.TotalMinutes - h * 60);
        return m == 0 ? $"{h}h" : $"{h}h{m}m";
    }

    /// <summary>
    /// Each window's time is clipped to the block, and the overlapping seconds are credited to its
    /// workplace, desktop, repository and branch. The value with the most seconds in each becomes
    /// the block's label.
    /// </summary>
    internal static EnrichedBlock EnrichBlock(GroupedActivityBlockModel block, IReadOnlyList<AiTagWindow> windows)
    {
        var workplaces = new Dictionary<string, double>(StringComparer.Ordinal);
        var desktops = new Dictionary<string, double>(StringComparer.Ordinal);
        var repos = new Dictionary<string, double>(StringComparer.Ordinal);
        var branches = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var window in windows)
        {
            // Clipping to the block range; windows that end before or start after the block give
            // non-positive seconds and are skipped.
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

        var enriched = new EnrichedBlock(block.Start, block.End, block.DurationSeconds,
            Dominant(workplaces), Dominant(desktops), Dominant(repos), Dominant(branches),
            DominantProductivity(block.Groups),
            block.Groups.Select(CleanGroup).ToList());
        return enriched;
    }

    /// <summary>
    /// Only groups labelled exactly "Productive" or "Unproductive" take part. Other labels and a
    /// null group list contribute nothing, and the result is then null.
    /// </summary>
    private static string? DominantProductivity(IReadOnlyList<GroupedActivityBlockGroupModel>? groups)
    {
        var seconds = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in groups ?? [])
        {
            if (g.Productivity is "Productive" or "Unproductive")
            {
                var s = g.Items.Sum(i => (double)i.DurationSeconds) + (g.MoreItemsDurationSeconds ?? 0);
                AddDuration(seconds, g.Productivity, s);
            }
        }

        return Dominant(seconds);
    }

    /// <summary>
    /// Collapses duplicate items (by cleaned name and document name) into one
    /// line each and ranks by time.
    /// Tab counters — <c>(42) …</c> — are stripped: the counter drifts between
    /// captures, so left in, the same tab would dedup into separate lines.
    /// </summary>
    private static CleanedGroup CleanGroup(GroupedActivityBlockGroupModel group)
    {
        // Durations accumulate per cleaned key, while the order list records first appearance.
        // That ordering breaks ties in the stable descending sort below. Example: "(3) Inbox" at
        // 40 s and "(5) Inbox" at 20 s merge into one "Inbox" item of 60 s.
        var secondsByItem = new Dictionary<(string?, string?), int>();
        var order = new List<(string? Name, string? DocumentName)>();
        foreach (var item in group.Items)
        {
            var name = StripCounterPrefix(item.Name);
            // A document name equal to the cleaned name is dropped, so such an item merges with
            // one that has no document name.
            var documentName = item.DocumentName is { } dn && !string.Equals(dn, name, StringComparison.Ordinal) ? dn : null;
            var key = (name, documentName);
            if (secondsByItem.TryGetValue(key, out var current))
            {
                secondsByItem[key] = current + item.DurationSeconds;
            }
            else
            {
                secondsByItem[key] = item.DurationSeconds;
                order.Add(key);
            }
        }

        var items = order.Select(key => new CleanedItem(key.Name, key.DocumentName, secondsByItem[key])).OrderByDescending(t => t.DurationSeconds).ToList();
        return new CleanedGroup(group.Name, group.DocumentGroup, group.Category, items, group.MoreItemCount, group.MoreItemsDurationSeconds);
    }

    /// <summary>
    /// Strips a leading "(digits)" and the spaces after it. At least one digit and a closing
    /// parenthesis are required, and something must remain afterwards. Examples: "(42) Inbox"
    /// becomes "Inbox"; "(ab) x" and "(42)" are returned unchanged.
    /// </summary>
    private static string? StripCounterPrefix(string? name)
    {
        if (string.IsNullOrEmpty(name) || name[0] != '(')
        {
            return name;
        }

        var i = 1;
        while (i < name.Length && char.IsDigit(name[i]))
        {
            i++;
        }

        if (i == 1 || i >= name.Length || name[i] != ')')
        {
            return name;
        }

        i++;
        while (i < name.Length && name[i] == ' ')
        {
            i++;
        }

        return i < name.Length ? name[i..] : name;
    }

    private static void AddDuration(Dictionary<string, double> durations, string? value, double seconds)
    {
        // Null or empty values are not counted, so a block with no such data gets a null label.
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        durations[value] = durations.GetValueOrDefault(value) + seconds;
    }

    /// <summary>
    /// Returns the key with the largest total; an empty dictionary gives null.
    /// </summary>
    private static string? Dominant(Dictionary<string, double> durations)
    {
        string? best = null;
        var bestSeconds = 0d;
        foreach (var (value, seconds) in durations)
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
    /// Minimum number of profiles a signal name must appear in before CommonSignalTokens treats it
    /// as too common to distinguish tags.
    /// </summary>
    private const int CommonSignalTagCount = 4;

    /// <summary>Display-language name for the prompt preamble.</summary>
    internal static string DisplayLanguageName(GlobalAppSettings global, int adminUserId) =>
        DisplayLanguageName(global.GetSnapshot(SettingsScopes.User(adminUserId)).GetDisplayLanguage());

    /// <summary>
    /// Codes are matched case-insensitively. Null or empty means English. An unlisted code is
    /// returned as given, with its original casing, rather than translated.
    /// </summary>
    internal static string DisplayLanguageName(string? language) => (language?.ToLowerInvariant()) switch
    {
        null or "" or "en" => "English",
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
        _ => language!
    };
}
