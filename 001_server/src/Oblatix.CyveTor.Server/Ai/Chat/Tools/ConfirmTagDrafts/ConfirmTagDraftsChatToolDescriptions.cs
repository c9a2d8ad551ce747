/*
 * Holds the texts an AI chat model reads to decide when to call the confirm_tag_drafts tool and
 * how to fill its fromDate, toDate and userId arguments.
 */
namespace Oblatix.CyveTor.Server.Ai.Chat.Tools.ConfirmTagDrafts;

/// <summary>
/// Descriptions for the <c>confirm_tag_drafts</c> chat tool.
/// </summary>
public static class ConfirmTagDraftsChatToolDescriptions
{
    /// <summary>
    /// The text ties this tool to get_current_date_time and start_ai_tagging. The model must
    /// compute the dates itself, because the server does not resolve periods such as 'last week'.
    /// The text also explains the response: 'days' is empty when nothing was found and absent when
    /// nothing ran.
    /// </summary>
    public const string Tool = "Confirms draft tags for one user: every draft on every day in the given date range, or on every day when no dates are given. Use it when the user asks to confirm, accept or approve tags or drafts (e.g. 'confirm all my tags', 'confirm yesterday', 'confirm last week', 'confirm last week for Sandra'). A draft is a tag waiting for review: AI tagging saves drafts when the server's review setting is on, and save_tag_activities saves them with saveAsDraft. Confirming clears the draft status, so the tag counts in reports like a tag the user entered; it is the day view's 'Confirm all', one day at a time. Compute the dates with get_current_date_time (date, dayStartShift and firstDayOfWeek), the same way as for start_ai_tagging; the server resolves no periods. To confirm another user's drafts, pass their id from get_users; when a name matches more than one user, ask which one is meant first. Only users you are allowed to edit tags for can be given. The response lists in 'days' each day that had drafts in the range, with how many were confirmed and how many were left as drafts; a draft is left when the allowed-tags list does not permit its tag, or when the day failed ('error' says why). 'days' is empty when the range holds no drafts and absent when nothing ran, see 'notes'. In the reply, say whose drafts were confirmed, on which exact dates, how many, and what was left as a draft and why.";

    /// <summary>
    /// Both dates are optional. Together they form an inclusive range, and either end left out
    /// means that side is open.
    /// </summary>
    public const string FromDate = "First day of the range, formatted as 'yyyy-MM-dd': the user's local date, adjusted for the day start shift the way get_current_date_time reports the current date. Omit to start from the oldest draft.";

    /// <summary>
    /// For example, fromDate 2024-03-04 with toDate 2024-03-04 confirms that single day only.
    /// </summary>
    public const string ToDate = "Last day of the range, inclusive, formatted as 'yyyy-MM-dd' like fromDate. Omit to go up to the newest draft. Give the same day as fromDate to confirm one day.";

    /// <summary>
    /// Leaving this out targets the calling user.
    /// </summary>
    public const string UserId = "Id of the user whose drafts to confirm (from get_users). Omit to confirm your own. Confirming for another user requires permission to edit their tags.";
}
