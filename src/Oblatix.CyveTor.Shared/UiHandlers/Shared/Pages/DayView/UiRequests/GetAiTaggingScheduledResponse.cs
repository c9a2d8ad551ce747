namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Whether AI tagging runs daily.
/// </summary>
public record GetAiTaggingScheduledResponse(bool Enabled);
