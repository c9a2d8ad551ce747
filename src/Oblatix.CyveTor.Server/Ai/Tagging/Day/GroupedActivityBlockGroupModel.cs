namespace Oblatix.CyveTor.Server.Ai.Tagging.Day;

/// <summary>
/// One application and document group of a block, with their summary types, category and productivity, and its
/// items, longest first; <see cref="MoreItemCount"/> items lasting <see cref="MoreItemsDurationSeconds"/> are left
/// out where there are too many.
/// </summary>
public record GroupedActivityBlockGroupModel(
    string? Name,
    string? SummaryType,
    string? DocumentGroup,
    string? DocumentGroupSummaryType,
    string? Category,
    string? Productivity,
    IReadOnlyList<GroupedActivityBlockItemModel> Items,
    int? MoreItemCount,
    int? MoreItemsDurationSeconds);
