/*
 * Projects grouped activity blocks into output models, keeping only the fields named in the
 * requested set. Each block's items are split into buckets by document timeline and group key, and
 * each bucket gets one classification. Items in a bucket are projected, merged when they differ
 * only in duration, sorted, and cut to a per-group limit that reports what was hidden. Block
 * bounds are parsed from their strings, and the block length is recomputed from them.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Day;

public static class GroupedActivityProjection
{
    /// <summary>
    /// The enum name is computed once so item summary types can be compared to it as plain strings.
    /// </summary>
    private static readonly string WebSiteSummaryType = SummaryTypeModel.WebSite.ToString();

    public static IReadOnlyList<GroupedActivityBlockModel> ProjectBlocks(
        IEnumerable<GroupedActivityModel> blocks,
        IReadOnlySet<string> requestedFields,
        ResolvedClassifications classifications,
        int maxItemsPerGroup = int.MaxValue)
    {
        // An unrequested field comes out null, so it no longer tells items apart and more of them
        // merge further down.
        var wantGroupName = requestedFields.Contains("group/name");
        var wantGroupType = requestedFields.Contains("group/summaryType");
        var wantName = requestedFields.Contains("activity/name");
        var wantGitRepository = requestedFields.Contains("activity/gitRepository");
        var wantGitBranch = requestedFields.Contains("activity/gitBranch");
        var wantCategory = requestedFields.Contains("group/category");
        var wantProductivity = requestedFields.Contains("group/productivity");

        var result = new List<GroupedActivityBlockModel>();

        foreach (var block in blocks)
        {
            // The block's application is taken from the first item that has one, and every bucket
            // in the block shares it for group names and as the classification fallback.
            var application = block.Items.Select(i => i.Application).FirstOrDefault(a => a is not null);

            var documentBlocks = block.Items.GroupBy(i => (i.Document?.Timeline?.Key, i.Document?.Group?.Key))
                .Select(documentBucket =>
                {
                    var document = documentBucket.Select(i => i.Document).FirstOrDefault(d => d is not null);

                    // Resolved only when category or productivity is requested; the document's
                    // result is used unless it is None, in which case the block's application is
                    // tried.
                    var classification = GroupClassification.None;
                    if (wantCategory || wantProductivity)
                    {
                        var direct = classifications.Resolve(document);
                        classification = direct == GroupClassification.None
                            ? classifications.Resolve(application)
                            : direct;
                    }

                    // Ties after the descending duration sort are broken by name and then document
                    // name, both ordinal.
                    var items = documentBucket.Select(item =>
                        {
                            var isWebSite = string.Equals(item.Document?.Group?.SummaryType, WebSiteSummaryType, StringComparison.Ordinal);

                            var activityName = wantName ? item.Application?.Name : null;
                            // The document name is withheld for items whose document group has the
                            // website summary type.
                            var groupName = wantName && !isWebSite ? item.Document?.Name : null;
                            // Truncates to whole seconds, e.g. 90.9 s becomes 90.
                            var durationSeconds = (int)item.Duration.TotalSeconds;
                            // Prefers the document's value and falls back to the application's.
                            var gitRepository = wantGitRepository ? item.Document?.GitRepository ?? item.Application?.GitRepository : null;
                            var gitBranch = wantGitBranch ? item.Document?.GitBranch ?? item.Application?.GitBranch : null;

                            return new GroupedActivityBlockItemModel(activityName, groupName, durationSeconds, gitRepository, gitBranch);
                        })
                        // Items that differ only in duration are merged into one,
                        // with their durations summed.
                        .GroupBy(i => i with { DurationSeconds = 0 })
                        .Select(g => g.Key with { DurationSeconds = g.Sum(i => i.DurationSeconds) })
                        .OrderByDescending(i => i.DurationSeconds)
                        .ThenBy(i => i.Name, StringComparer.Ordinal)
                        .ThenBy(i => i.DocumentName, StringComparer.Ordinal)
                        .ToList();

                    List<GroupedActivityBlockItemModel> slicedItems = items;
                    int? itemsHiddenDurationSeconds = null;
                    int? itemsHiddenCount = null;
                    // Example: 5 merged items with a maximum of 3 keep the top 3 and report 2
                    // hidden, with the sum of their durations. With the int.MaxValue default
                    // nothing is cut, and both hidden fields stay null.
                    if (items.Count > maxItemsPerGroup)
                    {
                        slicedItems = items.Slice(0, maxItemsPerGroup);
                        itemsHiddenCount = items.Count - maxItemsPerGroup;
                        itemsHiddenDurationSeconds = items.Skip(maxItemsPerGroup).Sum(i => i.DurationSeconds);
                    }

                    var applicationGroupName = wantGroupName ? application?.Group?.Name : null;
                    var applicationGroupSummaryType = wantGroupType ? application?.Group?.SummaryType : null;
                    var documentGroupName = wantGroupName ? document?.Group?.Name : null;
                    var documentGroupSummaryType = wantGroupType ? document?.Group?.SummaryType : null;

                    return new GroupedActivityBlockGroupModel(
                        applicationGroupName,
                        applicationGroupSummaryType,
                        documentGroupName,
                        documentGroupSummaryType,
                        wantCategory ? classification.Category : null,
                        wantProductivity ? classification.Productivity : null,
                        slicedItems,
                        itemsHiddenCount,
                        itemsHiddenDurationSeconds);
                }).ToList();

            var start = McpDateTimeFormatter.Parse(block.StartTime);
            var end = McpDateTimeFormatter.Parse(block.EndTime);
            // The length is derived from the parsed bounds and truncated to whole seconds.
            result.Add(new GroupedActivityBlockModel(start, end, (int)(end - start).TotalSeconds, documentBlocks));
        }

        return result;
    }
}
