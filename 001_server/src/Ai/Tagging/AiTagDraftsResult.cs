namespace Oblatix.CyveTor.Server.Ai.Tagging;

/// <summary>
/// Outcome of a "Generate draft tags" run: the number of proposals inserted
/// this run, and the resulting timeline watermark (to detect
/// concurrent changes afterwards).
/// </summary>
public record AiTagDraftsResult(
    int Count,
    string TagTimelineLastChangeId,
    int LeftAsDraft = 0);
