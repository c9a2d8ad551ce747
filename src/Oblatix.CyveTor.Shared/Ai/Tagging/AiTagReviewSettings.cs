namespace Oblatix.CyveTor.Shared.Ai.Tagging;

/// <summary>
/// Whether AI tags are saved as drafts for the user to review (<see cref="Enabled"/>) and, if so, after how many days
/// unreviewed drafts are accepted automatically (null: never).
/// </summary>
public record AiTagReviewSettings(bool Enabled, int? AutoAcceptAfterDays)
{
    /// <summary>AI tags are saved as confirmed tags.</summary>
    public static AiTagReviewSettings Disabled { get; } = new(false, null);

    /// <summary>AI tags are drafts until the user confirms or rejects them.</summary>
    public static AiTagReviewSettings Manual { get; } = new(true, null);

    /// <summary>AI tags are drafts that are accepted automatically after the given days.</summary>
    public static AiTagReviewSettings AutoAcceptAfter(int days) => new(true, days);
}
