namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// How many drafts were confirmed and the tag timeline's last change id after it.
/// </summary>
public record ConfirmAllAiTagDraftsResponse(int Count, string? TagTimelineLastChangeId);
