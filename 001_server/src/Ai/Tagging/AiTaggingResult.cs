namespace Oblatix.CyveTor.Server.Ai.Tagging;

/// <summary>
/// The tagging side-effect state of an analysis run: the key of the AI tagging
/// tag timeline it wrote to plus the timeline's watermark
/// (to detect concurrent changes).
/// </summary>
public record AiTaggingResult(string? TagTimelineKey, string? TagTimelineLastChangeId);
