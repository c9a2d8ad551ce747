/*
 * Holds the texts an AI chat model reads for the start_ai_tagging tool, which tags one user's day
 * and returns only after the run has ended.
 */
namespace Oblatix.CyveTor.Server.Ai.Chat.Tools.StartAiTagging;

/// <summary>
/// Descriptions for the <c>start_ai_tagging</c> chat tool.
/// </summary>
public static class StartAiTaggingChatToolDescriptions
{
    /// <summary>
    /// The text tells the model to tag a period one day per call, in order, waiting for each call
    /// to return. A run started while another is in progress for the same user reports
    /// 'AlreadyRunning' and starts nothing.
    /// </summary>
    public const string Tool = "Starts AI tagging of one day for one user and waits for the run to finish. Use it when the user asks to tag a day or a period with AI (e.g. 'tag yesterday', 'tag last week', 'tag last week for Sandra'). The run reads the day's activity, asks the AI model for tags and saves them on the user's tag timeline, following the server's AI tagging and review settings: confirmed tags on the day are kept, the day's previous AI drafts are replaced, and the new tags are saved as drafts to review or applied directly, as configured. Drafts are confirmed later with confirm_tag_drafts. One call tags exactly one day. For a period, compute the dates with get_current_date_time (date, dayStartShift and, when it reports one, firstDayOfWeek; otherwise ask which day the week starts on), then call this tool once per day in order, waiting for each call to return before starting the next. To tag another user's day, pass their id from get_users; when a name matches more than one user, ask which one is meant before starting. Only users you are allowed to edit tags for can be given. The response says how the run ended in 'result': 'Success', 'Canceled', 'Error' (the notification on the server has the details) or 'AlreadyRunning' (a run for this user was already in progress, so no new run was started; wait for it to finish before trying again); it is empty when no run was started, see 'notes'. In the reply, say whose data was tagged, which exact dates, and how each run ended. The call returns only once the run has ended, which can take a minute or more; a client that cancels the call early abandons the wait while the run goes on, and the notification on the server then has the result.";

    /// <summary>
    /// Unlike confirm_tag_drafts, this takes a single required date rather than a range.
    /// </summary>
    public const string Date = "The day to tag, formatted as 'yyyy-MM-dd': the user's local date, adjusted for the day start shift the way get_current_date_time reports the current date.";

    /// <summary>
    /// Leaving this out tags the caller's own day. Another user's id needs permission to edit their
    /// tags.
    /// </summary>
    public const string UserId = "Id of the user whose day to tag (from get_users). Omit to tag your own day. Tagging for another user requires permission to edit their tags.";
}
