namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

/// <summary>
/// The approved tag vocabulary offered to the model during one AI tagging run: how many admin-managed and
/// imported tags exist and how many of them are shown, whether any shown vocabulary is extensible, and the
/// union of the shown tag names.
/// </summary>
/// <param name="AdminTotal">The total number of admin-managed vocabulary tags.</param>
/// <param name="AdminShown">The number of admin-managed tags actually offered to the model.</param>
/// <param name="ImportedTotal">The total number of imported vocabulary tags.</param>
/// <param name="ImportedShown">The number of imported tags actually offered to the model.</param>
/// <param name="AnyExtensible">Whether any shown vocabulary is extensible.</param>
/// <param name="FixedTags">The union of the shown admin-managed and imported tag names.</param>
internal sealed record ApprovedVocabulary(
	int AdminTotal,
	int AdminShown,
	int ImportedTotal,
	int ImportedShown,
	bool AnyExtensible,
	IReadOnlySet<string> FixedTags)
{
	/// <summary>
	/// The vocabulary when a run applies none: all counts zero, nothing extensible and no fixed tags.
	/// </summary>
	internal static readonly ApprovedVocabulary None = new(0, 0, 0, 0, false, new HashSet<string>());
}
