using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Ai.Tagging;

/// <summary>
/// Reads and writes the AI tagging settings: <c>ai.tagging.enabled</c> and <c>ai.tagging.review</c> (manual review
/// where not set). The other keys under <c>ai.tagging</c> (scheduling, run log) are left alone.
/// </summary>
public static class AiTaggingSettingsExtensions
{
    private const string EnabledKey = "ai.tagging.enabled";
    private const string ReviewKey = "ai.tagging.review";

    public static AiTaggingSettings GetAiTaggingSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        new(snapshot.Get<bool>(EnabledKey), snapshot.Get<AiTagReviewSettings?>(ReviewKey) ?? AiTagReviewSettings.Manual);

    public static void SetAiTaggingSettings(this IGlobalAppSettingsWriter writer, AiTaggingSettings settings)
    {
        writer.Update(EnabledKey, settings.Enabled, UpdateOptions.Force);
        writer.Update(ReviewKey, settings.Review, UpdateOptions.Force);
    }
}
