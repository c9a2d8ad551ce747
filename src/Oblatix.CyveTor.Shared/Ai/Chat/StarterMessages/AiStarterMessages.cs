namespace Oblatix.CyveTor.Shared.Ai.Chat.StarterMessages;

/// <summary>
/// The starter messages the server ships; administrators can disable them but not edit or delete them.
/// </summary>
public static class AiStarterMessages
{
    public static IReadOnlyList<AiStarterMessage> System { get; } =
    [
        new("system.tagYesterday", "Tag yesterday",
            "Tag my activity of yesterday with AI. Work out yesterday's date with get_current_date_time, run start_ai_tagging for it and tell me how the run ended."),
        new("system.confirmDrafts", "Confirm my drafts",
            "Confirm all my draft tags with confirm_tag_drafts and tell me, per day, how many were confirmed and which were left as drafts and why."),
        new("system.summarizeWeek", "Summarize my week",
            "Summarize what I worked on this week: the tags I spent the most time on, with their durations, and anything that stands out."),
    ];
}
