namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

/// <summary>
/// The enriched, cleaned tagging input for a single block, from which a prompt is rendered.
/// </summary>
/// <param name="Start">The block's start.</param>
/// <param name="End">The block's end.</param>
/// <param name="DurationSeconds">The block's duration in seconds.</param>
/// <param name="Workplace">The workplace active during the block, if known.</param>
/// <param name="VirtualDesktop">The virtual desktop active during the block, if known.</param>
/// <param name="GitRepo">The git repository worked in, if known.</param>
/// <param name="GitBranch">The git branch worked on, if known.</param>
/// <param name="Productivity">The block's productivity value, if known.</param>
/// <param name="Groups">The block's cleaned groups.</param>
public record EnrichedBlock(
	DateTime Start,
	DateTime End,
	int DurationSeconds,
	string? Workplace,
	string? VirtualDesktop,
	string? GitRepo,
	string? GitBranch,
	string? Productivity,
	IReadOnlyList<CleanedGroup> Groups);

/// <summary>
/// One cleaned group together with its cleaned items.
/// </summary>
/// <param name="Name">The (cleaned) group name.</param>
/// <param name="DocumentGroup">The group's document group.</param>
/// <param name="Category">The group's category.</param>
/// <param name="Items">The group's cleaned items.</param>
/// <param name="MoreItemCount">
/// The count of items not listed individually for this group. Null when the group is listed in full.
/// </param>
/// <param name="MoreItemsDurationSeconds">
/// The summed duration in seconds of the items not listed individually. Null when the group is listed in full.
/// </param>
public record CleanedGroup(
	string Name,
	string DocumentGroup,
	string Category,
	IReadOnlyList<CleanedItem> Items,
	int? MoreItemCount,
	int? MoreItemsDurationSeconds);

/// <summary>
/// One cleaned item within a group.
/// </summary>
/// <param name="Name">The cleaned item name.</param>
/// <param name="DocumentName">The captured document name, if any.</param>
/// <param name="DurationSeconds">The item's duration in seconds.</param>
public record CleanedItem(string Name, string? DocumentName, int DurationSeconds);
