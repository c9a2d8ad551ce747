/*
 * Turns stored productivity assignments into a per-group lookup of category and productivity
 * names, then answers that lookup for single activities. LoadAsync reads the assignments and the
 * translated category list once, maps category ids to names and hands both to
 * BuildClassifications. BuildClassifications folds them into a dictionary keyed by group type and
 * key. ResolvedClassifications holds that dictionary and maps an activity's group summary type and
 * key onto it, returning GroupClassification.None whenever a piece is missing or unmatched.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Ai.Tagging;

/// <summary>
/// The productivity and category a group maps to.
/// </summary>
/// <param name="Category">Mapped category name, or <c>null</c> when not computable.</param>
/// <param name="Productivity">Mapped productivity name, or <c>null</c> when not computable.</param>
public record GroupClassification(string? Category, string? Productivity)
{
    /// <summary>
    /// Shared result for every unmatched or unresolvable activity, so callers get this one instance
    /// rather than a fresh pair of nulls.
    /// </summary>
    public static readonly GroupClassification None = new(null, null);
}

/// <summary>
/// Resolves the productivity and category of a day's groups from the stored assignments.
/// </summary>
public class ResolvedClassifications
{
    /// <summary>
    /// Classification set with no groups, so every Resolve call on it returns
    /// GroupClassification.None.
    /// </summary>
    public static readonly ResolvedClassifications Empty =
        new(new Dictionary<(AssignmentGroupType Type, string Key), GroupClassification>());

    private readonly IReadOnlyDictionary<(AssignmentGroupType Type, string Key), GroupClassification> _byGroup;

    public ResolvedClassifications(IReadOnlyDictionary<(AssignmentGroupType Type, string Key), GroupClassification> byGroup)
    {
        _byGroup = byGroup;
    }

    public GroupClassification Resolve(ActivityModel activity)
    {
        // A null activity, group or key short-circuits to None before the summary type is
        // examined.
        if (activity?.Group?.Key is not { } key)
            return GroupClassification.None;

        var type = ToAssignmentGroupType(activity.Group?.SummaryType);
        if (type is null)
            return GroupClassification.None;

        // The key is upper-cased with the invariant culture before lookup, so only entries stored
        // in that form can match; for example, key "notepad" is looked up as "NOTEPAD".
        return _byGroup.TryGetValue((type.Value, key.ToUpperInvariant()), out var classification)
            ? classification
            : GroupClassification.None;
    }

    /// <summary>
    /// Compares the summary type string against the enum member names ordinally and
    /// case-sensitively: "Application" gives Application, "ApplicationAndTitle" gives Title, and
    /// null or any other text gives null.
    /// </summary>
    private static AssignmentGroupType? ToAssignmentGroupType(string? summaryType)
    {
        if (string.Equals(summaryType, SummaryTypeModel.Application.ToString(), StringComparison.Ordinal))
            return AssignmentGroupType.Application;

        if (string.Equals(summaryType, SummaryTypeModel.ApplicationAndTitle.ToString(), StringComparison.Ordinal))
            return AssignmentGroupType.Title;

        return null;
    }
}

/// <summary>
/// Builds the category-name map from the configured categories and resolves the stored assignments,
/// in one load instead of once per group.
/// </summary>
public class ProductivityCategoryLookup
{
    private readonly ProductivityAssignmentsReader _assignmentsReader;
    private readonly TranslationCache _translationCache;
    private readonly GlobalAppSettings _appSettings;

    public ProductivityCategoryLookup(
        ProductivityAssignmentsReader assignmentsReader,
        TranslationCache translationCache,
        GlobalAppSettings appSettings)
    {
        _assignmentsReader = assignmentsReader;
        _translationCache = translationCache;
        _appSettings = appSettings;
    }

    public async Task<ResolvedClassifications> LoadAsync(CancellationToken cancellationToken)
    {
        var assignments = await _assignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        var snapshot = _appSettings.GetSnapshot();
        // Assigning through the indexer means a repeated category id keeps the name seen last
        // instead of throwing.
        var categoryNameById = new Dictionary<int, string>();
        foreach (var category in snapshot.GetCategories(translation))
            categoryNameById[category.Id] = category.Name;

        return BuildClassifications(assignments, categoryNameById);
    }

    public static ResolvedClassifications BuildClassifications(
        ProductivityAssignments assignments, IReadOnlyDictionary<int, string> categoryNameById)
    {
        var byGroup = new Dictionary<(AssignmentGroupType Type, string Key), GroupClassification>();
        foreach (var assignment in assignments.All)
        {
            var group = assignment.Key.Group;
            var categoryName = ResolveCategoryName(assignment.Value.CategoryId, categoryNameById);
            var productivityName = assignment.Value.ProductivityType?.ToString();
            // Assignments that yield neither a category nor a productivity add nothing, so their
            // group stays unmatched unless another assignment fills it.
            if (categoryName is null && productivityName is null)
                continue;
            var key = (group.GroupType, group.GroupKey);
            // Several assignments for one group are folded field by field: a non-null later value
            // replaces the earlier one, and a null keeps it. For example, (Work, null) followed by
            // (null, High) yields (Work, High).
            byGroup[key] = byGroup.TryGetValue(key, out var existing)
                ? new GroupClassification(categoryName ?? existing.Category, productivityName ?? existing.Productivity)
                : new GroupClassification(categoryName, productivityName);
        }

        return new ResolvedClassifications(byGroup);
    }

    /// <summary>
    /// Returns null for a missing id or an id absent from the map; the Ignore id always maps to the
    /// literal "Ignore", even when no category with that id is configured.
    /// </summary>
    private static string? ResolveCategoryName(int? categoryId, IReadOnlyDictionary<int, string> categoryNameById)
    {
        if (categoryId is not { } id)
            return null;
        if (id == CategoryIds.Ignore)
            return "Ignore";
        return categoryNameById.GetValueOrDefault(id);
    }
}
