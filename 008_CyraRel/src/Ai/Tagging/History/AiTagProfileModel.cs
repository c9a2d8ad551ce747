using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Server.Ai.Tagging.History
{
    /// <summary>
    /// AI-facing profile of one tag over a requested time range. Categories are ordered most significant
    /// first and only classified categories are included (no uncategorized bucket).
    /// </summary>
    public record AiTagProfileModel(string Tag, int TotalDurationSeconds, IReadOnlyList<AiTagProfileSignalModel>? Applications = null, IReadOnlyList<AiTagProfileSignalModel>? DocumentGroups = null, IReadOnlyList<AiTagProfileSignalModel>? GitRepositories = null, IReadOnlyList<AiTagProfileSignalModel>? GitBranches = null, IReadOnlyList<AiTagProfileSignalModel>? TitleKeywords = null, IReadOnlyList<AiTagProfileCategoryModel>? Categories = null);
}
