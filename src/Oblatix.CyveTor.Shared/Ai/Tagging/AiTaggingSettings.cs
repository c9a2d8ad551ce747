namespace Oblatix.CyveTor.Shared.Ai.Tagging;

/// <summary>
/// Whether AI tagging is enabled and how its tags are reviewed.
/// </summary>
public record AiTaggingSettings(bool Enabled, AiTagReviewSettings Review);
