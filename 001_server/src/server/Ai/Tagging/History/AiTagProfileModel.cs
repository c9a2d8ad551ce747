/*
 * Holds one tag's time profile for the AI side: total seconds plus per-kind signal and category
 * lists, which the projection sets to null when empty.
 */
namespace Oblatix.CyveTor.Server.Ai.Tagging.History;

public record AiTagProfileModel(
    string Tag,
    int TotalDurationSeconds,
    IReadOnlyList<AiTagProfileSignalModel>? Applications = null,
    IReadOnlyList<AiTagProfileSignalModel>? DocumentGroups = null,
    IReadOnlyList<AiTagProfileSignalModel>? GitRepositories = null,
    IReadOnlyList<AiTagProfileSignalModel>? GitBranches = null,
    IReadOnlyList<AiTagProfileSignalModel>? TitleKeywords = null,
    IReadOnlyList<AiTagProfileCategoryModel>? Categories = null);
