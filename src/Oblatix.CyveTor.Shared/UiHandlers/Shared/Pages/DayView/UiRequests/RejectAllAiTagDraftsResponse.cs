namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// How many drafts were rejected and the tag timeline's last change id after it.
/// </summary>
public record RejectAllAiTagDraftsResponse(int Count, string? TagTimelineLastChangeId);
