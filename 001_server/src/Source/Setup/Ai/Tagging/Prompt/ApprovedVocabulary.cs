using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

/// <summary>The admin-governed approved-tag vocabulary the prompt advertises (SPEC 4.2.2). Every tag "between
/// them": the admin vocabulary (fixed and extensible) first, then imported tags. Extensible tags are advised to be
/// reused where they fit; fixed tags are the reviewer-armoured core. Bounded with a visible "+N more" truncation.</summary>
/// <param name="AdminTotal">How many vocabulary entries the admin holds</param>
/// <param name="AdminShown">How many of them are advertised (the rest behind a "+N more" line)</param>
/// <param name="ImportedTotal">The imported tags' total</param>
/// <param name="ImportedShown">How many imported tags are advertised</param>
/// <param name="AnyExtensible">True when at least one shown entry is extensible</param>
/// <param name="FixedTags">The fixed vocabulary tags (never contradicted by the reviewer)</param>
internal sealed record ApprovedVocabulary(
    int AdminTotal,
    int AdminShown,
    int ImportedTotal,
    int ImportedShown,
    bool AnyExtensible,
    IReadOnlySet<string> FixedTags)
{
    /// <summary>The empty vocabulary — built before the snapshot reads / simulation place it</summary>
    internal static readonly ApprovedVocabulary None = new ApprovedVocabulary(0, 0, 0, 0, false, new HashSet<string>());
}
